using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// Picks the subscriber flavour for a service or a configuration. Every CreateMessageSubscriber
    /// call builds a new subscriber; nothing is cached or started here.
    /// </summary>
    public class RabbitSubscriberFactory<TMessageBody>
        : IServiceBusSubscriberFactory<TMessageBody>
        where TMessageBody : class // The biggest limitation of IServiceBusSubscriberFactory<TMessageBody> interface
    {

        private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
        private readonly IErrorLogger? _errorLogger;



        /// <summary>
        /// The configuration is logged before it is stored. With a null logger nothing is logged,
        /// and every subscriber created later receives the same possibly null logger.
        /// </summary>
        public RabbitSubscriberFactory(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration, IErrorLogger? errorLogger)
        {
            _errorLogger = errorLogger;

            _errorLogger?.AddToSystemLog($"MTRSubscriberFactory<{typeof(TMessageBody).Name}>: serviceBusConfiguration = {rabbitServiceBusConfiguration.ToLogText()}", LogMetaData.None);

            _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
        }


        public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(
                KnownService knownService,
                bool useRoutingSlipWorkflows,
                string? sessionRoutingIdentifier)
        {
            // Only these three services get a topic subscriber; every other KnownService value,
            // including any added later, falls through to the queue subscriber.
            switch (knownService)
            {
                case KnownService.WorkflowCoordinator:
                case KnownService.WorkflowEventPublisher:
                case KnownService.DataDistributor:
                    // The Service does not work with Queues, only Topics because each Service needs its own copy of all messages to deliver to all other Services subscribuing to those messages
                    KnownServiceTopicMessagingConfiguration knownServiceTopicMessagingConfiguration = new(knownService, sessionRoutingIdentifier);
                    return new RabbitTopicMessageSubscriber<TMessageBody>(_rabbitServiceBusConfiguration, knownServiceTopicMessagingConfiguration, _errorLogger);

                default:
                    // Dynamics or Fan-Out or ... (assumes the use of a Queue)

                    KnownServiceQueueMessagingConfiguration knownServiceMessagingConfiguration = new(knownService, useRoutingSlipWorkflows);
                    return new RabbitQueueMessageSubscriber<TMessageBody>(_rabbitServiceBusConfiguration, knownServiceMessagingConfiguration, _errorLogger);
            }
        }


        /// <summary>
        /// Two-flavour exchange routing.  A TOPIC MessagingConfiguration routes to a
        /// RabbitTopicMessageSubscriber (durable "named pub/sub" subscription queue bound to the topic);
        /// anything else keeps the classic DEFAULT exchange path (RabbitQueueMessageSubscriber, unchanged).
        /// </summary>
        public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(MessagingConfiguration serviceMessagingConfiguration)
        {
            // The exchange type alone decides the flavour: a TopicMessagingConfiguration whose
            // type is not Topic still gets a queue subscriber.
            if (serviceMessagingConfiguration.MessageExchangeType == MessageExchangeType.Topic)
            {
                if (serviceMessagingConfiguration is TopicMessagingConfiguration topicConfiguration)
                {
                    return new RabbitTopicMessageSubscriber<TMessageBody>(_rabbitServiceBusConfiguration, topicConfiguration, _errorLogger);
                }

                // A Topic type on any other configuration class is rejected instead of quietly
                // taking the queue path.
                throw new System.ArgumentException(
                                    "ServiceMessagingConfiguration is the wrong type for MessageExchangeType = Topic.  Its type is '" + serviceMessagingConfiguration.GetType().Name + "'");
            }

            return new RabbitQueueMessageSubscriber<TMessageBody>(_rabbitServiceBusConfiguration, serviceMessagingConfiguration, _errorLogger);
        }


        /// <summary>
        /// The channel name is lower-cased first, so 'Outcomes' and 'outcomes' reach the same
        /// queue; a null name throws NullReferenceException.
        /// </summary>
        public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(string forChannelName)
        {
            // Note: Routing Slips are not explicity invoked here.  It is assumed that the upstream code has set it correctly based upon the structure of the InputMessageBody and that the LogIdField is registered in the current thread.
            //       (which should be the case if the virtual host was configured to handle the given MIG)

            return new RabbitQueueMessageSubscriber<TMessageBody>(
                                    _rabbitServiceBusConfiguration,
                                    forChannelName.ToLower(), 
                                    _errorLogger);
        }

    }
}
