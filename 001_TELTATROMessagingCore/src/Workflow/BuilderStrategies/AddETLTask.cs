/*
 * Strategy that adds an ETLRunner task built from parsed ETLTaskParameters.
 * IsDefaultTaskForService is never set and so is false. ConfigurableTasks therefore reaches this
 * strategy only when the command name is empty or equals ETLServiceTasks.DefaultCommandName, and
 * any other command throws there.
 */
using System.Collections.Generic;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddETLTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.ETLRunner;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName => ETLServiceTasks.DefaultCommandName;

        public string DefaultCompensatingCommandName => ETLServiceTasks.DefaultCompensatingCommandName;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddETLTask(ETLTaskParameters.Create(sagaTaskConfiguration.Parameters), sagaTaskConfiguration.PublishToQueueName, sagaTaskConfiguration.ResponseFromQueueName);
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            // A bare dictionary carries no queue names, so null is passed for both.
            builder.AddETLTask(ETLTaskParameters.Create(parameters), null, null);
        }
    }
}
