/*
 * Strategy that adds a task to a saga builder from a task configuration, and reports which known
 * service it handles.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public interface IAddShellTask
    {
        KnownService ServiceName { get; }
        void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration);
    }
}
