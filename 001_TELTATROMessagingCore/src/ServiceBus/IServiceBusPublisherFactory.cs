/*
 * Creates publishers for a message body type in one of three ways: from a known service plus a
 * routing-slip choice, from a full messaging configuration, or from a raw channel name.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus;

public interface IServiceBusPublisherFactory<TMessageBody>
   where TMessageBody : class
{
   IMessagePublisher<TMessageBody> CreateMessagePublisher(
      KnownService knownService,
      bool useRoutingSlipWorkflows);

   IMessagePublisher<TMessageBody> CreateMessagePublisher(
      MessagingConfiguration serviceMessagingConfiguration);

   IMessagePublisher<TMessageBody> CreateMessagePublisher(
      string forChannelName);
}
