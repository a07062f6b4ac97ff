using System;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.MTRabbitMQ.Subscriber;
using RabbitMQ.Client;

namespace TELTATRO.Messaging.MTRabbitMQ.ServiceBus
{
    /// <summary>
    /// <para>
    ///     The ConnectionFactory settings that let the library SELF-HEAL a severed client
    ///     connection instead of partitioning permanently.
    /// </para>
    ///
    /// <para>
    ///     A test cut the connection to the BROKER (source-side flood/size/stop) for 90s.  The OLD
    ///     heartbeat-less connection partitioned and -- because AutomaticRecoveryEnabled was TRUE for the
    ///     publishers -- those zombie TCP connections reconnected LATER from 8 of 9 services, showing up
    ///     HOURS later as massive reconnection traffic in Azure even though 5 of those 9 services never
    ///     published.  The clean baseline before that test reconnected
    ///     nothing over a FULL 90-minute post-load window.
    /// </para>
    ///
    /// <para>
    ///     On the subscriber path (a) AutomaticRecoveryEnabled is false: the consumer-creation recovery
    ///     loop and the watchdog own recreation; and (b) a dead connection is DETECTED instead of left
    ///     to loop silently: a client-set requested heartbeat (the per-connection TCP-dead detector that
    ///     routes a lost connection to the recovery delegate) and a connect timeout.  The publisher path
    ///     keeps client recovery with a short connect timeout.
    /// </para>
    /// </summary>
    internal static class RabbitConnectionFactory
    {
        /// <summary>
        /// Both factories use the plain AMQP port 5672; it is not read from configuration.
        /// </summary>
        private const int Port = 5672;

        /// <summary>
        /// Publisher side (per-service per-vhost; see RabbitConsistentHashMessagePublisher):
        /// AutomaticRecoveryEnabled=true and a short connect timeout.
        /// </summary>
        internal static ConnectionFactory ForPublisher(IRabbitServiceBusConfiguration configuration)
        {
            // Credentials pass through as configured, with no guest fallback. VirtualHostOf strips
            // the leading '/', so '/fcm' connects to 'fcm'. Client recovery reconnects the
            // publisher on its own, and the 5s timeout bounds each connect so a dead broker fails
            // the attempt and the retry policy decides what follows.
            return new ConnectionFactory
                       {
                           UserName = configuration.RabbitUsername,
                           Password = configuration.RabbitPassword,
                           HostName = configuration.RabbitHost,
                           VirtualHost = RabbitQueueDeclaration.VirtualHostOf(configuration),
                           Port = Port,
                           AutomaticRecoveryEnabled = true,
                           RequestedConnectionTimeout = PublisherConnectionTimeout
                       };
        }

        /// <summary>
        /// Subscriber side (the right virtual host and the configured credentials, as guest across a
        /// real broker is denied by default), plus:
        /// AutomaticRecoveryEnabled=false (consumer-creation recovery loop + watchdog own
        /// recreation), heartbeat=20s (TCP-dead detection so the recovery loop wakes reliably
        /// after a partition), connect timeout.
        /// ClientProvidedName tags each consumer connection in the broker management
        /// UI/API connection list (ownership reconciliation: which pod owns which
        /// service@vhost consumer across revisions).
        /// </summary>
        internal static ConnectionFactory ForSubscriber(RabbitSubscriptionSettings settings)
        {
            // Unset credentials become guest and a blank vhost becomes root. Automatic recovery is
            // off because the subscriber's own loop and watchdog recreate connections, and client
            // recovery would compete with them. The 20s heartbeat is a request that the broker
            // negotiates. The connection name reads, e.g., 'Workflow subscriber svc' for exchange
            // 'Workflow' and queue 'svc'. The static timing fields below are set by the type
            // initializer before either method runs, so their position after the methods does not
            // matter.
            return new ConnectionFactory
                       {
                           UserName = settings.UserName ?? "guest",
                           Password = settings.Password ?? "guest",
                           HostName = settings.HostName,
                           VirtualHost = string.IsNullOrWhiteSpace(settings.VirtualHost)
                                             ? RabbitQueueDeclaration.RootVirtualHost
                                             : settings.VirtualHost,
                           Port = Port,
                           AutomaticRecoveryEnabled = false,
                           RequestedHeartbeat = SubscriberHeartbeat,
                           RequestedConnectionTimeout = SubscriberConnectionTimeout,
                           ClientProvidedName = settings.ExchangeName + " subscriber " + settings.QueueName
                       };
        }

        /// <summary>Generous enough for a slow-but-alive path (cross-region / Huawei CCI cold start); a GENUINELY dead broker is caught by the recovery loop's reconnect-retry cadence.</summary>
        private static readonly TimeSpan SubscriberConnectionTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Short on the PUBLISHER path - a dead
        /// broker must FAIL a publish fast so retry/abort/backoff policy decides,
        /// not stall the caller for 30s per attempt.
        /// A live broker connects in ~10-70ms, so 5s loses nothing.
        /// </summary>
        private static readonly TimeSpan PublisherConnectionTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 20s requested heartbeat - SUBSCRIBER FACTORY ONLY.
        /// </summary>
        private static readonly TimeSpan SubscriberHeartbeat = TimeSpan.FromSeconds(20);
    }
}
