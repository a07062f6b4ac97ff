using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.ServiceBus;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// <para>
    ///     Two-flavour exchange routing: receives from a TOPIC exchange (vs. the classic
    ///     DEFAULT exchange used by <see cref="RabbitQueueMessageSubscriber{TMessage}"/>).
    /// </para>
    ///
    /// <para>
    ///     Each subscriber gets its OWN named, durable, non-exclusive subscription queue
    ///     (<see cref="MessageExchangeSubscribersChannelName"/> + <see cref="RoutingKeyFilter"/>)
    ///     bound to the topic exchange, so any number of services can subscribe to the same topic
    ///     independently (a service may filter on ANY topic, not only its own - e.g. the MFE config
    ///     service).  There is NO external broker/exchange provisioning, so the exchange + bindings
    ///     are asserted on startup; creating an exchange that already exists with the same arguments
    ///     is a no-op either way.
    /// </para>
    ///
    /// <para>
    ///     CONSISTENCY WITH THE DEFAULT-EXCHANGE CONSUMER:
    ///         * prefetch: per-receiver prefetch + manual acks (same as the default exchange subscriber)
    ///         * bounded retry / deadletter: the same dead-letter exchange/queue scheme
    ///           (<see cref="RabbitQueueDeclaration"/>) - it does not depend on the inbound exchange type
    ///         * correlation/session/trace wrap-unwrap: shared via <see cref="RabbitReceiveOnlyMessageBus{TMessage}"/>
    /// </para>
    /// </summary>
    internal sealed class RabbitTopicMessageSubscriber<TMessage> : IMessageSubscriber<TMessage>, IProvideSubscriberHealth where TMessage : class
    {
        /// <summary>Default routing-key filter: match everything routed to the topic.</summary>
        internal const string CatchAllRoutingKeyFilter = "#";

        private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
        private readonly IErrorLogger? _errorLogger;

        /// <summary>The TOPIC exchange to subscribe to.</summary>
        private readonly string _topicName;

        /// <summary>The routing-key binding filter ('#' = all; 'workflow.#' = workflow producing contexts only).</summary>
        private readonly string _routingKeyFilter;

        /// <summary>
        /// Allow overriding the subscriber name (MessageExchangeSubscribersChannelName) when registering for a topic.
        /// </summary>
        public string MessageExchangeSubscribersChannelName { get; }

        /// <summary>
        /// Also used as the queue name, so two subscribers sharing a name consume from one queue
        /// and split its messages rather than each receiving a copy.
        /// </summary>
        public string SubscriptionName => MessageExchangeSubscribersChannelName;

        /// <inheritdoc />
        /// <remarks>
        ///     Live once <see cref="StartProcessing"/> has run; a non-running (not yet started, or
        ///     stopped) subscriber reports a non-consuming snapshot.
        /// </remarks>
        public RabbitSubscriberHealth Health => _bus?.Health ?? new RabbitSubscriberHealth
        {
            QueueName = SubscriptionName,
            LastError = "Not started.",
        };

        /// <summary>
        /// The effective routing-key binding filter applied to the named subscription queue
        /// (<see cref="CatchAllRoutingKeyFilter"/> means match everything routed to the topic).
        /// </summary>
        internal string RoutingKeyFilter => _routingKeyFilter;

        /// <summary>
        /// Non-null means started. StopProcessing swaps it back to null, after which
        /// StartProcessing can build a fresh bus; meanwhile Health falls back to the 'Not started.'
        /// snapshot.
        /// </summary>
        private RabbitReceiveOnlyMessageBus<TMessage>? _bus;
        /// <summary>
        /// Set at most once; a second RegisterHandler throws, even after StopProcessing.
        /// </summary>
        private Func<IIncomingMessage<TMessage>, Task>? _handler;

        /// <summary>
        /// Only validates and stores values; there is no broker contact until StartProcessing.
        /// </summary>
        internal RabbitTopicMessageSubscriber(
                IRabbitServiceBusConfiguration rabbitServiceBusConfiguration,
                TopicMessagingConfiguration topicMessagingConfiguration,
                IErrorLogger? errorLogger,
                string? routingKeyFilter = null)
        {
            if (rabbitServiceBusConfiguration == null)
            {
                throw new ArgumentNullException(nameof(rabbitServiceBusConfiguration));
            }

            // This check is what backs the null-forgiving RabbitHost in StartProcessing.
            if (string.IsNullOrEmpty(rabbitServiceBusConfiguration.RabbitHost))
            {
                throw new ArgumentException("RabbitServiceBusConfiguration has no RabbitHost");
            }

            if (topicMessagingConfiguration == null)
            {
                throw new ArgumentNullException(nameof(topicMessagingConfiguration));
            }

            // deliberately NO MessageExchangeGroup guard from the publisher: a service may subscribe to
            // ANY topic (MFE config service).  The ONE hard rule is a non-empty TopicName, and a
            // subscription name (MessageExchangeSubscribersChannelName; set to the SessionRoutingIdentifier
            // by KnownServiceTopicMessagingConfiguration) so each consumer gets its own copy.
            if (string.IsNullOrEmpty(topicMessagingConfiguration.TopicName))
            {
                throw new ArgumentException(
                                    "Topic based routing requires a TopicName in order to route to subscribers",
                                    nameof(topicMessagingConfiguration));
            }

            if (string.IsNullOrEmpty(topicMessagingConfiguration.MessageExchangeSubscribersChannelName))
            {
                throw new ArgumentException(
                                    "Topic based routing requires a subscription name (SessionRoutingIdentifier) so each consumer receives its own copy",
                                    nameof(topicMessagingConfiguration));
            }

            _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
            _errorLogger = errorLogger;
            _topicName = topicMessagingConfiguration.TopicName;
            MessageExchangeSubscribersChannelName = topicMessagingConfiguration.MessageExchangeSubscribersChannelName;
            // A null, empty or whitespace filter means catch-all '#'; anything else is trimmed,
            // e.g. ' workflow.# ' becomes 'workflow.#'.
            _routingKeyFilter = string.IsNullOrWhiteSpace(routingKeyFilter)
                                    ? CatchAllRoutingKeyFilter
                                    : routingKeyFilter.Trim();
        }

        /// <summary>
        ///     Lets a consumer asynchronously process a message.
        /// </summary>
        /// <param name="handler"></param>
        public void RegisterHandler(Func<IIncomingMessage<TMessage>, Task> handler)
        {
            if (_handler != null)
            {
                throw new Exception("Cannot register another handler.");
            }

            if (_rabbitServiceBusConfiguration == null)
            {
                // A messageBus cannot be properly provisioned or run without _rabbitServiceBusConfiguration 
                throw new NullReferenceException(nameof(IServiceBusConfiguration));
            }

            _handler = handler;
        }

        /// <summary>
        ///     Run the message bus and call the registered handler for each message received.
        /// </summary>
        /// <returns></returns>
        public async Task StartProcessing(CancellationToken cancellationToken)
        {
            // Fails before any connection is attempted, so a missing RegisterHandler call never
            // leaves a half-built bus.
            if (_handler == null)
            {
                throw new ArgumentNullException(
                                    nameof(_handler),
                                    $"Please call {nameof(RegisterHandler)}() with a Task handler for {typeof(TMessage).Name} messages");
            }

            // Repeated calls after a start return without opening a second connection or consumer.
            if (_bus != null)
            {
                return; // already started (idempotent, matches the queue subscriber's guard)
            }

            // e.g. a configured VirtualHost of '/fcm' yields 'fcm'; a blank one yields '/'.
            string virtualHost = RabbitQueueDeclaration.VirtualHostOf(_rabbitServiceBusConfiguration);

            Console.Write(
                        $"Starting topic subscription '{SubscriptionName}' for " +
                        $"{typeof(TMessage).Name} on topic '{_topicName}' (binding '{_routingKeyFilter}') " +
                        $"on host {_rabbitServiceBusConfiguration.RabbitHost} (vhost {virtualHost})...");

            // Unset prefetch falls back to 1 and unset nack delay to 15000 ms, matching the
            // settings' own defaults. ExchangeType 'topic' makes the routing key a binding
            // pattern, where '#' matches any number of '.'-separated words.
            RabbitSubscriptionSettings settings = new()
            {
                HostName = _rabbitServiceBusConfiguration.RabbitHost!,
                UserName = _rabbitServiceBusConfiguration.RabbitUsername,
                Password = _rabbitServiceBusConfiguration.RabbitPassword,
                VirtualHost = virtualHost,
                ExchangeName = _topicName,
                QueueName = SubscriptionName,
                RoutingKey = _routingKeyFilter,
                ExchangeType = "topic",
                QueueType = RabbitQueueDeclaration.QueueTypeOf(_rabbitServiceBusConfiguration),
                PrefetchCount = _rabbitServiceBusConfiguration.PrefetchCount ?? 1,
                NackDelay = TimeSpan.FromMilliseconds(_rabbitServiceBusConfiguration.NackDelayMilliseconds ?? 15000),
                MaxDeliveryAttempts = _rabbitServiceBusConfiguration.MaxDeliveryAttempts
            };

            // Assigned before Start is awaited, so Health and StopProcessing already see this bus
            // while it is starting.
            _bus = new RabbitReceiveOnlyMessageBus<TMessage>(settings, _handler, _errorLogger);
            await _bus.Start();
        }

        /// <summary>Legacy shutdown alias for <see cref="StopProcessing"/> (unset graceful-shutdown budget).</summary>
        public Task Close() => StopProcessing(CancellationToken.None);

        /// <summary>
        /// Stop consuming and dispose the underlying bus (RabbitSubscriberRestartRequest path and graceful
        /// host stop).
        /// </summary>
        public Task StopProcessing(CancellationToken cancellationToken)
        {
            // Interlocked.Exchange hands the bus to exactly one caller, so concurrent or repeated
            // stops dispose it once and the rest complete at once.
            RabbitReceiveOnlyMessageBus<TMessage>? activeBus = Interlocked.Exchange(ref _bus, null);
            return activeBus == null ? Task.CompletedTask : activeBus.DisposeAsync().AsTask();
        }

        /// <summary>
        /// <para>
        ///     Convert an incoming message SourceContext (the publisher's RoutingKeyForTopic, e.g.
        ///     'dataservice.typevalue') into a binding filter for context-global subscribers:
        ///     lowercased, '.'-escaped so e.g. '123.HireDate' binds as a literal '123-hiredate', then a
        ///     trailing '.#' so any deeper '.'-separated keys match too.  A null / empty source context
        ///     falls back to the catch-all '#'.
        /// </para>
        /// </summary>
        internal static string RoutingKeyFilterForContext(string? sourceContext)
        {
            // Null, empty and whitespace-only contexts all give '#'.
            if (string.IsNullOrWhiteSpace(sourceContext))
            {
                return CatchAllRoutingKeyFilter;
            }

            // '.' is the topic word separator, so replacing it keeps the whole context as one
            // word. Example: ' DataService.TypeValue ' becomes 'dataservice-typevalue.#', matching
            // 'dataservice-typevalue' and every key beneath it. Contexts that differ only by '.'
            // versus '-' map to the same filter.
            return sourceContext.Trim().Replace(".", "-").ToLowerInvariant() + ".#";
        }
    }
}
