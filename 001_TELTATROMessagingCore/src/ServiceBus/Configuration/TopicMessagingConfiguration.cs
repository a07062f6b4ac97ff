/*
 * Names a topic after the lower-cased service name and uses the session routing identifier,
 * unchanged, as the subscribers' channel.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    /// <summary>
    /// Topic config
    /// </summary>
    public class TopicMessagingConfiguration : MessagingConfiguration
    {
        public override MessageExchangeType MessageExchangeType => MessageExchangeType.Topic;
        public override string MessageExchangePublishersChannelName { get; }
        /// <summary>
        /// This reads the virtual property, so a subclass override also changes the subscribers'
        /// channel.
        /// </summary>
        public override string MessageExchangeSubscribersChannelName => SessionRoutingIdentifier;

        public string TopicName => MessageExchangePublishersChannelName;

        public virtual string SessionRoutingIdentifier { get; }

        public TopicMessagingConfiguration(string serviceName, string sessionRoutingIdentifier)
        {
            SessionRoutingIdentifier = sessionRoutingIdentifier;

            // For example, "DocumentBuilder" gives the topic "documentbuilder".
            MessageExchangePublishersChannelName = serviceName.ToLower();
        }
    }
}
