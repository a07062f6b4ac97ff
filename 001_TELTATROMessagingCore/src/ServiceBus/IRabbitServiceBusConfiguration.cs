namespace TELTATRO.Messaging.Core.ServiceBus;

/// <summary>
/// MassTransit/RabbitMQ transport configuration. Deliberately free of any MassTransit type, so the
/// abstraction layer carries no transport package dependency -- only the adapter
/// (TELTATRO.Messaging.RabbitMQ) translates this into MassTransit/AMQP terms. Fields mirror the CRUD
/// settings_rabbitmq.json block.
/// </summary>
public interface IRabbitServiceBusConfiguration
{
   /// <summary>
   /// Just the host name.  For example:  appname.servicebus.windows.net
   /// </summary>
   string RabbitHost { get; set; }

   /// <summary>
   /// user name for RabbitMQ.
   /// </summary>
   string RabbitUsername { get; set; }

   /// <summary>
   /// password for RabbitMQ.
   /// </summary>
   string RabbitPassword { get; set; }

   /// <summary>
   /// Will be used to distinguish for which client did we handle a message.  Will also be used when
   /// subscribing to a topic.
   /// </summary>
   string CallingApplicationName { get; set; }

   /// <summary>
   /// Passed through to the adapter so it can log request/response messages to console, for
   /// diagnostic purposes.
   /// </summary>
   bool DebugMode { get; set; }

   /// <summary>
   /// Channel prefetch (basic.qos). Null leaves the broker default. This is the AMQP equivalent of the
   /// Azure Service Bus MaxConcurrentCalls that TELTATRO already exposed -- but with a real per-channel
   /// flow-control signal, unlike Azure where the driver always grants the requested concurrency. See the
   /// RabbitMQ monitoring spec for the tuning guidance.
   /// </summary>
   ushort? PrefetchCount { get; set; }

   /// <summary>
   /// Delay, in milliseconds, before a defer ("try again later") makes a message visible again.
   /// Implemented in the RabbitMQ transport as a per-message TTL on the queue's Immediate Retry
   /// Interval lane (see TELTATRO.Messaging.RabbitMQ.Topology and the sibling retry-interval-dot-net-lib). Null
   /// leaves the eligible-immediately default, which lets a receiver with no backoff spin. This is the
   /// TELTATRO-side mirror of the CRUD rabbitMessageRetryOptions appsetting.
   /// </summary>
   int? NackDelayMilliseconds { get; set; }

   /// <summary>
   /// Number of immediate delivery attempts a consumer gets on one of its queue's attempt lanes before the
   /// message moves to the share-wide dead-letter lane. Mirrors the sibling RetryInterval --
   /// SetMaxImmediateAttemptsPerSituation(situation, N) retries an attempt lane N times. Matched against the
   /// delivery-count header (dc), so it counts real deliveries only. This is the TELTATRO-side mirror of the CRUD
   /// rabbitMqMaxDeliveryAttempts appsetting; the default is 4 (among the first four receives there are at
   /// most three defers -- matching Azure's process-the-original-plus-three -- and on the fourth delivery
   /// the consumer crashes instead of deferring, so it routes to the dead-letter lane).
   /// </summary>
   int MaxDeliveryAttempts { get; set; }
}
