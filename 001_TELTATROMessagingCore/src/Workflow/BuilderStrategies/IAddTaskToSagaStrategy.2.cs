/*
 * Strategy for adding a service's task to a saga, from either a task configuration or a raw
 * parameter map. It also reports whether it is the service's default and gives its default command
 * and compensating command names.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public interface IAddTaskToSagaStrategy
    {
        KnownService ServiceName { get; }
        bool IsDefaultTaskForService { get; }
        string? DefaultCommandName { get; }
        string? DefaultCompensatingCommandName { get; }
        void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration);
        void AddTask(SagaBuilder builder, Dictionary<string, object> parameters);
    }
}
