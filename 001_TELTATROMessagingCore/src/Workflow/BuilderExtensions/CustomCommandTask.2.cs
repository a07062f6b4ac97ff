/*
 * Adds a custom command task to a SagaBuilder, together with its compensating task.
 */
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class CustomCommandTask
    {
        public static SagaBuilder AddCustomCommandTask(this SagaBuilder sagaBuilder, CustomCommandTaskParameters parameters)
        {
            // The task and its compensation share the parameters and target queue and differ only
            // in command name. The compensation is built even when CompensatingCommandName is null
            // or empty.
            WorkflowCustomCommandTask task = new WorkflowCustomCommandTask(parameters.CommandName, parameters.CommandParameters, parameters.PublishToQueueName);
            WorkflowCustomCommandTask compensation = new WorkflowCustomCommandTask(parameters.CompensatingCommandName, parameters.CommandParameters, parameters.PublishToQueueName);

            sagaBuilder.AddNextTask(task, compensation);
            return sagaBuilder;
        }
    }
}
