/*
 * Chooses between queue and topic subscribers for a message type and builds them with the shared
 * Service Bus configuration and error logger. The constructor checks that a connection string is
 * present, so every subscriber it creates gets a non-empty one.
 */
using TELTATRO.Common;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.AzureServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;

public class AsbSubscriberFactory<TMessageBody> : IServiceBusSubscriberFactory<TMessageBody> where TMessageBody : class
{
    private readonly IServiceBusConfiguration _serviceBusConfiguration;
    private readonly IErrorLogger  _errorLogger;
        

    public AsbSubscriberFactory(IServiceBusConfiguration serviceBusConfiguration, IErrorLogger errorLogger)
    {
        _serviceBusConfiguration = serviceBusConfiguration;
        _errorLogger             = errorLogger;
            
        _errorLogger?.AddToSystemLog($"AsbSubscriberFactory<{typeof(TMessageBody).Name}>: serviceBusConfiguration = " + serviceBusConfiguration.ToLogText());

        // A null configuration or an empty ConnectionString is rejected here rather than when a
        // subscriber first connects.
        if (_serviceBusConfiguration == null) throw new ArgumentNullException(nameof(serviceBusConfiguration));
        if (string.IsNullOrEmpty(_serviceBusConfiguration?.ConnectionString)) throw new ArgumentException("ServiceBusConnection has no ConnectionString");
    }


    /// <summary>
    /// CemeteryMaintenance, MilitaryBurialFlag and BurialForm150Daf subscribe through a topic keyed
    /// by sessionRoutingIdentifier; every other service reads its own queue. So
    /// useRoutingSlipWorkflows matters only for the queue branch and sessionRoutingIdentifier only
    /// for the topic branch.
    /// </summary>
    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(KnownService knownService, bool useRoutingSlipWorkflows, string sessionRoutingIdentifier)
    {
        switch (knownService)
        {
            case KnownService.CemeteryMaintenance:
            case KnownService.MilitaryBurialFlag:
            case KnownService.BurialForm150Daf:
                // special case:
                var knownServiceTopicMessagingConfiguration = new KnownServiceTopicMessagingConfiguration(knownService, sessionRoutingIdentifier);
                return new AsbTopicMessageSubscriber<TMessageBody>(_serviceBusConfiguration, knownServiceTopicMessagingConfiguration, _errorLogger);
        }


        var serviceMessagingConfiguration = new KnownServiceQueueMessagingConfiguration(knownService, useRoutingSlipWorkflows);
        return new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration, serviceMessagingConfiguration, _errorLogger);
    }

    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(MessagingConfiguration serviceMessagingConfiguration)
    {
        // A topic exchange needs a TopicMessagingConfiguration to supply the topic name; any other
        // exchange type falls through to a queue subscriber using
        // MessageExchangeSubscribersChannelName.
        if (serviceMessagingConfiguration.MessageExchangeType == MessageExchangeType.ServiceBusTopic)
        {
            if (serviceMessagingConfiguration is TopicMessagingConfiguration topicMessagingConfiguration)
                return new AsbTopicMessageSubscriber<TMessageBody>(_serviceBusConfiguration, topicMessagingConfiguration, _errorLogger);
            throw new ArgumentException($"ServiceMessagingConfiguration is the wrong type for MessageExchangeType = Topic.  Its type is '{serviceMessagingConfiguration.GetType().Name}'");
        }


        return new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration, serviceMessagingConfiguration, _errorLogger);
    }

    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(string forChannelName)
    {
        // The queue name is lower-cased first, so a channel given as 'Orders' is read as 'orders'.
        var queueMessageSubscriber = new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration, forChannelName.ToLower(), _errorLogger);
        return queueMessageSubscriber;
    }
}
