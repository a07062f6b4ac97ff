/*
 * Strategy that adds a blocking process-manager task from parsed ProcessManagerTaskParameters;
 * both overloads take the same path. It is not a service default and has no DefaultCommandName.
 * ConfigurableTasks therefore reaches it only for ProcessManager configurations with an empty
 * command name, and any named command throws ArgumentException there.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddProcessManagerTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.ProcessManager;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName => null;

        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddProcessManagerBlockingTask(ProcessManagerTaskParameters.Create(sagaTaskConfiguration.Parameters));
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            builder.AddProcessManagerBlockingTask(ProcessManagerTaskParameters.Create(parameters));
        }
    }
}
