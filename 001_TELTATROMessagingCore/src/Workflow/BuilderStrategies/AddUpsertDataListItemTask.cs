/*
 * Strategy that adds a CRUD data-list task, passing DataListWriteServiceTasks.DefaultCommandName
 * (Upsert) to CRUDTaskParameters.Create along with the parameters. It is not the CRUD service
 * default, so ConfigurableTasks uses it only when the command name is empty or Upsert. A Delete
 * command, for example, throws ArgumentException there.
 */
using System.Collections.Generic;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddUpsertDataListItemTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.CRUD;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName => DataListWriteServiceTasks.DefaultCommandName;

        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddUpsertDataListItemTask(CRUDTaskParameters.Create(sagaTaskConfiguration.Parameters, DefaultCommandName));
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            builder.AddUpsertDataListItemTask(CRUDTaskParameters.Create(parameters, DefaultCommandName));
        }
    }
}
