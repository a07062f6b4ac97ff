/*
 * Strategy entry for the SagaExecutionCoordinator service in ConfigurableTasks. Its flag and names
 * are never set, so IsDefaultTaskForService is false and both command names are null.
 * ConfigurableTasks therefore selects it only for configurations of this service with an empty
 * command name. Any other command name raises ArgumentException before AddTask is called.
 */
using System;
using System.Collections.Generic;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddSagaExecutionCoordinatorTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.SagaExecutionCoordinator;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName { get; }

        public string DefaultCompensatingCommandName { get; }

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            throw new NotImplementedException("TODO: Creating configurable SagaExecutionCoordinator tasks are not implemented!");
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {
            throw new NotImplementedException("TODO: Creating configurable SagaExecutionCoordinator tasks are not implemented!");
        }
    }
}
