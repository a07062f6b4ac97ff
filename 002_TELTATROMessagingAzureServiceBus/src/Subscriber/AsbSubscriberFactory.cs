/*
 * Builds subscribers for one message type, choosing a topic or a queue subscriber from a known
 * service, from a messaging configuration or from a plain channel name. Each subscriber gets the
 * same checked Service Bus configuration and error logger that the factory holds.
 */
using System;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;

public class AsbSubscriberFactory<TMessageBody>: IServiceBusSubscriberFactory<TMessageBody> where TMessageBody : class
{
	private readonly IServiceBusConfiguration _serviceBusConfiguration;
	private readonly IErrorLogger _errorLogger;
    
    public AsbSubscriberFactory(IServiceBusConfiguration serviceBusConfiguration, IErrorLogger errorLogger)
	{
		_serviceBusConfiguration = serviceBusConfiguration;
		_errorLogger = errorLogger;
		_errorLogger?.AddToSystemLog($"AsbSubscriberFactory<{typeof(TMessageBody).Name}>: serviceBusConfiguration = {serviceBusConfiguration.ToLogText()}");
		
		// The configuration must be non-null and have a non-empty connection string; otherwise
		// construction fails and no subscriber can be created.
		if (_serviceBusConfiguration == null)
		{
			throw new ArgumentNullException(nameof(serviceBusConfiguration));
		}
		if (string.IsNullOrEmpty(_serviceBusConfiguration?.ConnectionString))
		{
			throw new ArgumentException("ServiceBusConnection has no ConnectionString");
		}
    }
    
    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(KnownService knownService, bool useRoutingSlipWorkflows, string sessionRoutingIdentifier)
    {
	    switch (knownService)
	    {
		    // These three services are read from topics and use sessionRoutingIdentifier; every
		    // other service uses a queue, and only that path uses useRoutingSlipWorkflows.
		    case KnownService.NotificationChannel:
	    	case KnownService.UploadChannelCollaboration:
		    case KnownService.RetiredRecordDecade:
		    	return new AsbTopicMessageSubscriber<TMessageBody>(_serviceBusConfiguration,
				    new KnownServiceTopicMessagingConfiguration(knownService, sessionRoutingIdentifier), _errorLogger);
		    default:
			    return new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration,
				    new KnownServiceQueueMessagingConfiguration(knownService, useRoutingSlipWorkflows), _errorLogger);
	    }
    }
    
    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(MessagingConfiguration serviceMessagingConfiguration)
    {
	    // A Topic exchange type must come with a TopicMessagingConfiguration, otherwise an
	    // ArgumentException is thrown; any other exchange type gives a queue subscriber.
	    if (serviceMessagingConfiguration.MessageExchangeType == MessageExchangeType.Topic)
	    {
		    if (serviceMessagingConfiguration is TopicMessagingConfiguration topicMessagingConfiguration)
		    {
			    return new AsbTopicMessageSubscriber<TMessageBody>(_serviceBusConfiguration, topicMessagingConfiguration, _errorLogger);
		    }
		    throw new ArgumentException($"ServiceMessagingConfiguration is the wrong type for MessageExchangeType = Topic.  Its type is '{serviceMessagingConfiguration.GetType().Name}'");
		}
    	return new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration, serviceMessagingConfiguration, _errorLogger);
	}
    
    public IMessageSubscriber<TMessageBody> CreateMessageSubscriber(string forChannelName)
    {
    	// The channel name is lowercased, so "Orders" subscribes to the channel "orders".
    	return new AsbQueueMessageSubscriber<TMessageBody>(_serviceBusConfiguration, forChannelName.ToLower(), _errorLogger);
    }
}
