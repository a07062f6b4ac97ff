using System.Collections.Generic;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies;

/// <summary>
/// Supports the implementation of the strategy for a known service to add tasks to a saga.
/// </summary>
public interface IAddTaskToSagaStrategy
{
   /// <summary>
   /// The name of the service in which this builder applies. If we expect to get a complete model, then use 'Unknown'.
   /// </summary>
   KnownService ServiceName { get; }
   /// <summary>
   /// Tells callers whether this is the default strategy among those for ServiceName.
   /// </summary>
   bool IsDefaultTaskForService { get; }
   string DefaultCommandName { get; }
   /// <summary>
   /// In saga terms, a compensating command undoes the task's effect when a later step fails.
   /// </summary>
   string DefaultCompensatingCommandName { get; }

   /// <summary>
   /// Adds a single task that will be handled by the serviceName.
   /// </summary>
   /// <param name="builder">The saga builder to which the task is added.</param>
   /// <param name="sagaTaskConfiguration">The task configuration to add to the saga.</param>
   void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration);

   /// <summary>
   /// Adds a single task to the specified saga using optionally supplied parameters.
   /// </summary>
   /// <param name="builder">The SagaBuilder to which the task will be added.</param>
   /// <param name="parameters">The parameters required for the saga task.</param>
   void AddTask(SagaBuilder builder, Dictionary<string, object> parameters);
}
