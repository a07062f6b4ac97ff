using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies;

/// <summary>
/// A builder that add a task for the Shell service.
/// </summary>
public interface IAddShellTask
{
   /// <summary>
   /// The name of the service in which this builder applies. If we expect to get a complete model, then use 'Unknown'.
   /// </summary>
   KnownService ServiceName { get; }

   /// <summary>
   /// Same AddTask shape as IAddTaskToSagaStrategy, but with no default command names and no
   /// parameter-dictionary overload.
   /// </summary>
   void AddTask(
      SagaBuilder builder,
      SagaTaskConfiguration sagaTaskConfiguration);
}
