/*
 * Strategy entry for the Shell service, also exposed through IAddShellTask.
 * IsDefaultTaskForService is false and DefaultCommandName is null. ConfigurableTasks therefore
 * picks it only for Shell configurations with an empty command name, and a named command raises
 * ArgumentException there instead.
 */
using System;
using System.Collections.Generic;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddShellTask : IAddTaskToSagaStrategy, IAddShellTask
    {
        public KnownService ServiceName => KnownService.Shell;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName { get; }

        public string DefaultCompensatingCommandName { get; }

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            throw new NotImplementedException("TODO: Creating configurable shell tasks are not implemented!");
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            throw new NotImplementedException("TODO: Creating configurable shell tasks are not implemented!");
        }
    }
}
