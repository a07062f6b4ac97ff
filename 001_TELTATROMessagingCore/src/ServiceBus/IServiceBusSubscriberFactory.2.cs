/*
 * Creates subscribers for reference-type message bodies. The known-service overload takes both a
 * routing-slip flag, which queue configurations use, and a session routing identifier, which topic
 * configurations use. Other overloads take a full configuration or a raw channel name.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IServiceBusSubscriberFactory<TMessageBody>
        where TMessageBody : class
    {
        IMessageSubscriber<TMessageBody> CreateMessageSubscriber(KnownService knownService, bool useRoutingSlipWorkflows,
            string sessionRoutingIdentifier);
        IMessageSubscriber<TMessageBody> CreateMessageSubscriber(MessagingConfiguration serviceMessagingConfiguration);
        IMessageSubscriber<TMessageBody> CreateMessageSubscriber(string forChannelName);
    }
}
