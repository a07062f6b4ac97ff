/*
 * Adds a data-list write task for the CRUD service to a SagaBuilder.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class DataListWriteServiceTasks
    {
        /// <summary>
        /// AddUpsertDataListItemTask uses this value both as the command name ConfigurableTasks
        /// matches on and as the value passed to CRUDTaskParameters.Create.
        /// </summary>
        public const string DefaultCommandName = "Upsert";

        public static SagaBuilder AddUpsertDataListItemTask(this SagaBuilder sagaBuilder, CRUDTaskParameters parameters)
        {
            // Data store, list, trigger flag and data come from the parameters unchanged; no
            // compensating task is added.
            WorkflowDataListTask task = new WorkflowDataListTask(KnownService.CRUD, parameters.CommandName, parameters.DataStoreName,
                                                                 parameters.DataListName, parameters.DisableWorkflowTriggers, parameters.Data);

            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }
    }
}
