using System;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.ServiceBus;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// <para>
    ///     The connection / topology settings a RabbitMQ SUBSCRIBER needs, projected from
    ///     the global <see cref="IRabbitServiceBusConfiguration"/> and the per-channel
    ///     <see cref="RabbitServiceBusConfiguration"/> (VirtualHost + QueueType are consumer/topology
    ///     concerns; the publishers still take the raw config).  Carrying them HERE
    ///     fixes two behaviours: a subscriber connecting OUTSIDE its virtual host
    ///     (durable data written to / under the wrong queue while the declarations said otherwise), and
    ///     no high-availability requirement hint for subscriber-created queues.
    /// </para>
    /// </summary>
    internal class RabbitSubscriptionSettings
    {
        /// <summary>
        /// Init-only, so each bus sees one fixed set of values. The member defaults apply only when
        /// the builder leaves a member unset; the topic subscriber sets every member except the
        /// watchdog and reconnect timings.
        /// </summary>
        internal required string HostName { get; init; }

        /// <summary>Not hardcoded to guest/guest (denied by default on a real, non-loopback broker).</summary>
        internal string? UserName { get; init; }

        /// <summary>
        /// A null user name or password becomes 'guest' in RabbitConnectionFactory.ForSubscriber,
        /// so leaving either unset does not fail here but connects as guest.
        /// </summary>
        internal string? Password { get; init; }

        /// <summary>
        /// Defaults to the root vhost '/', and ForSubscriber also maps a blank value to root. Any
        /// other value reaches the connection unchanged, so it should be the de-slashed name from
        /// VirtualHostOf, e.g. 'fcm', not '/fcm'.
        /// </summary>
        internal string VirtualHost { get; init; } = RabbitQueueDeclaration.RootVirtualHost;

        /// <summary>Typically the MessageInterchangeGroup, e.g. 'Workflow'.</summary>
        internal required string ExchangeName { get; init; }

        /// <summary>The receiving service's channel name / queue name, e.g. 'digitaltransformcoordinator', declared durable.</summary>
        internal required string QueueName { get; init; }

        /// <summary>The channel's routing value, e.g. 'Outcomes' binding the queue to the default exchange.</summary>
        internal required string RoutingKey { get; init; }

        /// <summary>The queue type used when the subscriber declares its queues.</summary>
        internal RabbitQueueType QueueType { get; init; }

        /// <summary>'direct' (default) or 'fanout'.</summary>
        internal string ExchangeType { get; init; } = "direct";

        /// <summary>Per-receiver prefetch (in-flight bound); default 1.</summary>
        internal ushort PrefetchCount { get; init; } = 1;

        /// <summary>Delay before a non-delivered message is re-queued (a delay, NOT the redelivered flag).</summary>
        internal TimeSpan NackDelay { get; init; } = TimeSpan.FromSeconds(15);

        /// <summary>Deliveries (initial + redeliveries) before a message is deadlettered; default 5.</summary>
        internal int MaxDeliveryAttempts { get; init; } = 5;

        /// <summary>
        /// <para>
        ///     Liveness-watchdog poll interval.  A
        ///     dedicated subscriber task re-verifies the BROKER-SIDE consumer binding
        ///     (queue still exists, consumer count >= 1) at this interval, independent of the
        ///     event-driven recreation path and of the application handler (so a wedged handler
        ///     cannot mask as Healthy).  30s default comfortably outpaces a 2-minute unhealthy-run
        ///     alert's earliest evaluation.
        /// </para>
        /// </summary>
        internal TimeSpan WatchdogInterval { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Hard budget on each passive broker probe (queue/consumer-count check), so a
        /// stalled broker cannot block the watchdog loop or delay the recovery/shutdown path.
        /// </summary>
        internal TimeSpan WatchdogConfirmTimeout { get; init; } = TimeSpan.FromSeconds(15);
        
        /// <summary>
        /// Upper bound on the watchdog's recreate-backoff (it doubles from 1s per
        /// consecutive recreate attempt up to this cap).  Ensures the consumer keeps
        /// PROBING for broker recovery at least this often during a long outage, so it
        /// heals itself within ~one probe of the broker coming back.
        /// </summary>
        internal TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(15);
    }
}
