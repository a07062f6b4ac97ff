using System;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Publisher
{
    /// <summary>
    /// Creates Azure Service Bus publishers for queues and topics.
    /// </summary>
    public class AsbPublisherFactory<TMessageBody> : IServiceBusPublisherFactory<TMessageBody> where TMessageBody : class 
    {
        private readonly IServiceBusConfiguration _serviceBusConfiguration;
        private readonly IErrorLogger _errorLogger;
        private readonly TimeSpan? _retryBudget;
        private readonly System.Threading.CancellationToken _lifetimeToken;

        /// <summary>
        /// The retry budget and lifetime token are handed unchanged to every publisher this factory
        /// creates, so they all share one budget setting and one cancellation.
        /// </summary>
        public AsbPublisherFactory(IServiceBusConfiguration serviceBusConfiguration, IErrorLogger errorLogger, TimeSpan? retryBudget = null, System.Threading.CancellationToken lifetimeToken = default)
        {
            _serviceBusConfiguration = serviceBusConfiguration;
            _errorLogger = errorLogger;
            _retryBudget = retryBudget;
            _lifetimeToken = lifetimeToken;

            // Throws NullReferenceException if serviceBusConfiguration is null, before any
            // publisher is created.
            errorLogger?.AddToSystemLog("AsbPublisherFactory<" + typeof(TMessageBody).Name + ">: serviceBusConfiguration = " + serviceBusConfiguration.ToLogText());
        }

        /// <summary>
        /// Create publisher for known service.
        /// - Service type provides the knowledge of the service name or topic name and the service config for routing (and that it exists)
        /// - Using false for useRoutingSlipWorkflows indicates using classic conductor queues.  Using true indicates using the new routing-slip mechanism.
        /// </summary>
        /// <remarks>provided for conevenience as a wrapper for CreateMessagePublisher(serviceMessagingConfiguration)</remarks>
        /// <param name="knownService"></param>
        /// <param name="useRoutingSlipWorkflows"></param>
        /// <returns></returns>
        public IMessagePublisher<TMessageBody> CreateMessagePublisher(KnownService knownService, bool useRoutingSlipWorkflows)
        {
            // These three services publish to topics, and useRoutingSlipWorkflows is ignored for
            // them. Every other KnownService falls to a queue publisher.
            switch (knownService)
            {
                case KnownService.AccountManagement:
                case KnownService.MessageExchange:
                case KnownService.EventGridMessageExchange:
                    var topicMessagingConfiguration = new KnownServiceTopicMessagingConfiguration(knownService, null);
                    return new AsbTopicMessagePublisher<TMessageBody>(_serviceBusConfiguration, topicMessagingConfiguration, _errorLogger, _retryBudget, _lifetimeToken);
                default:
                    {
                        var queueMessagingConfiguration = new KnownServiceQueueMessagingConfiguration(knownService, useRoutingSlipWorkflows);
                        return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration, queueMessagingConfiguration, _errorLogger, _retryBudget, _lifetimeToken);
                    }
            }
        }
        /// <summary>
        /// Create publisher with explicit config (use constructor if conventions apply, see above)
        /// </summary>
        /// <param name="serviceMessagingConfiguration"></param>
        /// <returns></returns>
        public IMessagePublisher<TMessageBody> CreateMessagePublisher(MessagingConfiguration serviceMessagingConfiguration)
        {
            if (serviceMessagingConfiguration == null)
            {
                throw new ArgumentNullException(nameof(serviceMessagingConfiguration));
            }

            // Checked before MessageExchangeType, so any TopicMessagingConfiguration gets a topic
            // publisher. A Topic type on any other class is rejected, since only the topic
            // configuration carries the topic name. All remaining configurations get a queue
            // publisher.
            if (serviceMessagingConfiguration is TopicMessagingConfiguration topicMessagingConfiguration)
            {
                return new AsbTopicMessagePublisher<TMessageBody>(_serviceBusConfiguration, topicMessagingConfiguration, _errorLogger, _retryBudget, _lifetimeToken);
            }

            if (serviceMessagingConfiguration.MessageExchangeType == MessageExchangeType.Topic)
            {
                throw new ArgumentException("A Topic configuration must derive from TopicMessagingConfiguration so the topic name is available.", nameof(serviceMessagingConfiguration));
            }

            return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration, serviceMessagingConfiguration, _errorLogger, _retryBudget, _lifetimeToken);
        }

        /// <summary>
        /// Create publisher for channel - for channel based publishers
        /// </summary>
        /// <param name="forChannelName"></param>
        /// <returns></returns>
        public IMessagePublisher<TMessageBody> CreateMessagePublisher(string forChannelName)
        {
            // The channel name is lower-cased, so names differing only in case map to the same
            // publisher name. A null name throws NullReferenceException.
            return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration, forChannelName.ToLower(), _errorLogger, _retryBudget, _lifetimeToken);
        }
    }
}
