/*
 * Adapts the RabbitMQ receive-only bus to the messaging core's subscriber interface for one
 * message type. A caller registers one handler, then StartProcessing builds a
 * RabbitReceiveOnlyMessageBus from the service bus configuration and passes it that handler and
 * the error logger. The bus then connects, consumes and acknowledges. The bus is the only per-run
 * state: it is null before the first start and again after StopProcessing or Close, so a stopped
 * subscriber can be started again with the same handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.ServiceBus;
using global::RabbitMQ.Client.Events;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    internal class RabbitQueueMessageSubscriber<TMessage> : IMessageSubscriber<TMessage>, IProvideSubscriberHealth
        where TMessage : class
    {
        private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
        private readonly IErrorLogger _errorLogger;

        /// <summary>
        /// Set once by RegisterHandler and kept across stop and restart.
        /// </summary>
        private Func<IIncomingMessage<TMessage>, Task> _handler;
        /// <summary>
        /// Null until StartProcessing creates it, and swapped back to null by StopProcessing before
        /// it is disposed.
        /// </summary>
        private RabbitReceiveOnlyMessageBus<TMessage> _bus;

        public string MessageExchangeSubscribersChannelName { get; }

        /// <summary>
        /// With no bus, each read builds a new snapshot that names the queue and reports "Not
        /// started."
        /// </summary>
        public RabbitSubscriberHealth Health => _bus?.Health ?? new RabbitSubscriberHealth
                                                                {
                                                                    QueueName = MessageExchangeSubscribersChannelName,
                                                                    LastError = "Not started."
                                                                };

        /// <summary>
        /// Public Constructor
        /// </summary>
        /// <param name="rabbitServiceBusConfiguration">configuration</param>
        /// <param name="serviceMessagingConfiguration"></param>
        /// <param name="errorLogger">Logger for error and warning messages</param>
        internal RabbitQueueMessageSubscriber(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration, MessagingConfiguration serviceMessagingConfiguration, IErrorLogger errorLogger)
        {
            _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
            _errorLogger = errorLogger;
            MessageExchangeSubscribersChannelName = serviceMessagingConfiguration.MessageExchangeSubscribersChannelName;

            // The checks run after the fields are set, and any failure throws out of the
            // constructor. An empty host would otherwise only fail later, in the bus constructor
            // during StartProcessing.
            if (rabbitServiceBusConfiguration == null) throw new ArgumentNullException(nameof(rabbitServiceBusConfiguration));
            if (string.IsNullOrEmpty(rabbitServiceBusConfiguration?.RabbitHost)) throw new ArgumentException("RabbitServiceBusConfiguration has no RabbitHost");
            if (string.IsNullOrEmpty(MessageExchangeSubscribersChannelName)) throw new ArgumentNullException(nameof(MessageExchangeSubscribersChannelName));
        }

        /// <summary>
        /// Runs the same checks, but the queue name comes straight from the caller.
        /// </summary>
        internal RabbitQueueMessageSubscriber(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration, string forChannelName, IErrorLogger errorLogger)
        {
            _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
            _errorLogger = errorLogger;
            MessageExchangeSubscribersChannelName = forChannelName;

            if (rabbitServiceBusConfiguration == null) throw new ArgumentNullException(nameof(rabbitServiceBusConfiguration));
            if (string.IsNullOrEmpty(rabbitServiceBusConfiguration?.RabbitHost)) throw new ArgumentException("RabbitServiceBusConfiguration has no RabbitHost");
            if (string.IsNullOrEmpty(MessageExchangeSubscribersChannelName)) throw new ArgumentNullException(nameof(MessageExchangeSubscribersChannelName));
        }

        public Task Close()
        {
            // When nothing was started, this completes at once.
            return StopProcessing(CancellationToken.None);
        }

        public void RegisterHandler(Func<IIncomingMessage<TMessage>, Task> handler)
        {
            // A second call throws even after a stop, because the handler outlives each bus.
            if (_handler != null)
            {
                throw new Exception("Cannot register another handler.");
            }

            if (_rabbitServiceBusConfiguration == null)
            {
                throw new NullReferenceException(nameof(IServiceBusConfiguration));
            }

            _handler = handler;
        }

        public async Task StartProcessing(CancellationToken cancellationToken)
        {
            if (_handler == null)
            {
                // Refuses to build a bus that has nothing to call for each delivery.
                throw new ArgumentNullException(nameof(_handler) , "Please call RegisterHandler() with a Task handler for " + typeof(TMessage).Name + " messages");
            }

            // A repeated start leaves the running bus and its settings as they are.
            if (_bus != null) // already bound to a queue, presumably...
            {
                return;
            }

            var virtualHost = RabbitQueueDeclaration.VirtualHostOf( _rabbitServiceBusConfiguration );

            Console.Write($"Starting bus for {typeof(TMessage).Name} on host {_rabbitServiceBusConfiguration.RabbitHost} (vhost {virtualHost})...");

            // The routing key is the message type's simple name, so types with the same name in
            // different namespaces share a key. Prefetch defaults to 1, so one unacknowledged
            // delivery at a time; a configured 0 sets no limit. After a failed handler call the
            // bus waits for the nack delay, 15 s by default. With MaxDeliveryAttempts 3, failures
            // one and two are republished with x-retry-count 1 and 2, and the third is nacked
            // without requeue.
            _bus = new RabbitReceiveOnlyMessageBus<TMessage>( new RabbitSubscriptionSettings{
                                                                  HostName = _rabbitServiceBusConfiguration.RabbitHost,
                                                                  UserName = _rabbitServiceBusConfiguration.RabbitUsername,
                                                                  Password = _rabbitServiceBusConfiguration.RabbitPassword,
                                                                  VirtualHost = virtualHost,  // null or empty? Everything goes to vhost "/"
                                                                  ExchangeName = _rabbitServiceBusConfiguration.CallingApplicationName,  // seemed best to make each application's messages unique from other applications by setting the exchange to the calling app name. Before this, everything was going to DefaultExchangeName.
                                                                  QueueName = MessageExchangeSubscribersChannelName, // Just one message exchange/queue per system? Everything goes to the same app message queue, regardless of application name?
                                                                  RoutingKey = typeof( TMessage ).Name, // just use the message type name
                                                                  QueueType = RabbitQueueDeclaration.QueueTypeOf( _rabbitServiceBusConfiguration ),
                                                                  PrefetchCount = _rabbitServiceBusConfiguration.PrefetchCount ?? 1,
                                                                  NackDelay = TimeSpan.FromMilliseconds( _rabbitServiceBusConfiguration.NackDelayMilliseconds ?? 15000 ),
                                                                  MaxDeliveryAttempts = _rabbitServiceBusConfiguration.MaxDeliveryAttempts
                                                              }, _handler, _errorLogger );
            // Completes once the bus's first connect attempt ends, whether or not it succeeded.
            // Later attempts carry on in the background, so a broker that is down does not make
            // this throw.
            await _bus.Start();  // Will keep trying until it connects
        }

        public async Task StopProcessing(CancellationToken cancellationToken)
        {
            // Interlocked.Exchange gives the bus to one caller only, so concurrent stops dispose
            // it once.
            var bus = Interlocked.Exchange(ref _bus, null);
            if (bus != null)
            {
                // Disposing stops the consuming loop, closes the channel and the connection, and
                // then releases the bus's own cancellation source and semaphore.
                await bus.DisposeAsync();
            }
        }
    }
}
