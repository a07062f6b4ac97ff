/*
 * Creates publishers for reference-type message bodies. The target can be given as a known service
 * with a routing-slip choice, as a full messaging configuration, or as a raw channel name.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IServiceBusPublisherFactory<TMessageBody>
        where TMessageBody : class
    {
        IMessagePublisher<TMessageBody> CreateMessagePublisher(KnownService knownService, bool useRoutingSlipWorkflows);
        IMessagePublisher<TMessageBody> CreateMessagePublisher(MessagingConfiguration serviceMessagingConfiguration);
        IMessagePublisher<TMessageBody> CreateMessagePublisher(string forChannelName);
    }
}
