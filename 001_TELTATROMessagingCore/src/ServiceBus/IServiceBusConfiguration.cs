using System;

namespace TELTATRO.Messaging.Core.ServiceBus;

public interface IServiceBusConfiguration
{
   /// <summary>
   /// The Windows Azure Service Bus connection string.
   /// </summary>
   string ConnectionString { get; }

   [Obsolete("Avoid setting to TRUE - users should be alerted to failures and they can decide whether or not to requeue some workflow or task.  Marked as obsolete for an indefinite amount of time, just in case.")]
   bool UsePeekAndLock { get; }

   bool DebugMode { get; }

   /// <summary>
   /// This is the Azure Service Bus limit on concurrent handler calls; for RabbitMQ the counterpart
   /// is PrefetchCount.
   /// </summary>
   int MaxConcurrentCalls { get; }

   /// <summary>
   /// A message handler that doesn't complete will have its lock extended automatically, up to this duration.
   /// </summary>
   TimeSpan MaxAutoRenewDuration { get; }
}
