/*
 * Adds a CRUD-service data-list write step to a saga that is being built.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using TELTATRO.Messaging.Core.ServiceBus.Configuration;
    using TELTATRO.Messaging.Core.Workflow.Parameters;
    using TELTATRO.Messaging.Core.Workflow.Tasks;

    public static class DataListWriteServiceTasks
    {
        public const string DefaultCommandName = "Upsert";

        public static SagaBuilder AddUpsertDataListItemTask(this SagaBuilder sagaBuilder, CRUDTaskParameters parameters)
        {
            // Builds the task from the caller's command name, store, list, trigger flag and data
            // as given, then adds it with a null undo task, so this step has no compensating task.
            var upsertDLITask = new WorkflowDataListTask(KnownService.CRUD, parameters.CommandName, parameters.DataStoreName, parameters.DataListName, parameters.DisableWorkflowTriggers, parameters.Data);

            // add to saga, 'DataListItem' data task
            sagaBuilder.AddNextTask(upsertDLITask, null);

            return sagaBuilder;
        }
    }
}
