/*
 * Creates subscribers for a message body type in the same three ways as the publisher factory; the
 * known-service overload also takes a session routing identifier.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus;

public interface IServiceBusSubscriberFactory<TMessageBody>
   where TMessageBody : class
{
   IMessageSubscriber<TMessageBody> CreateMessageSubscriber(
      KnownService knownService,
      bool useRoutingSlipWorkflows,
      string sessionRoutingIdentifier);

   IMessageSubscriber<TMessageBody> CreateMessageSubscriber(
      MessagingConfiguration serviceMessagingConfiguration);

   IMessageSubscriber<TMessageBody> CreateMessageSubscriber(
      string forChannelName);
}
