/*
 * Describes where a service publishes and subscribes. The abstract base exposes the exchange kind
 * and two channel names. The queue and topic subclasses fix those names in their constructors from
 * a service name. Queues get a lowercased inbox and outbox pair. Topics use the lowercased name as
 * the topic and the session routing identifier as the subscriber channel.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    public enum MessageExchangeType
    {
        Queue,
        Topic
    }

    public abstract class MessagingConfiguration
    {
        public abstract MessageExchangeType MessageExchangeType { get; }
        public abstract string MessageExchangePublishersChannelName { get; }
        public abstract string MessageExchangeSubscribersChannelName { get; }
    }

    public class QueueMessagingConfiguration : MessagingConfiguration
    {
        public override MessageExchangeType MessageExchangeType => MessageExchangeType.Queue;
        public override string MessageExchangePublishersChannelName { get; }
        public override string MessageExchangeSubscribersChannelName { get;  }

        /// <summary>
        /// InboxName and OutboxName are aliases for the publisher and subscriber channel names, not
        /// separate values.
        /// </summary>
        public string InboxName => MessageExchangePublishersChannelName;
        public string OutboxName => MessageExchangeSubscribersChannelName;

        public QueueMessagingConfiguration(string serviceName, bool useRoutingSlipWorkflows)
        {
            // For example, "CRUD" with routing slips gives "crud-rs-inbox" and "crud-rs-outbox",
            // and without them gives "crud-inbox" and "crud-outbox".
            var rsSegment = useRoutingSlipWorkflows ? "-rs-" : "-";
            MessageExchangePublishersChannelName = serviceName.ToLower() + rsSegment + "inbox";
            MessageExchangeSubscribersChannelName = serviceName.ToLower() + rsSegment + "outbox";
        }
    }

    public class TopicMessagingConfiguration : MessagingConfiguration
    {
        public override MessageExchangeType MessageExchangeType => MessageExchangeType.Topic;
        public override string MessageExchangePublishersChannelName { get; }
        /// <summary>
        /// This is read from SessionRoutingIdentifier on each access, so a subclass that overrides
        /// that property changes the subscriber channel too.
        /// </summary>
        public override string MessageExchangeSubscribersChannelName => SessionRoutingIdentifier;

        public string TopicName => MessageExchangePublishersChannelName;
        public virtual string SessionRoutingIdentifier { get;  }

        public TopicMessagingConfiguration(string serviceName, string sessionRoutingIdentifier)
        {
            SessionRoutingIdentifier = sessionRoutingIdentifier;
            MessageExchangePublishersChannelName = serviceName.ToLower();
        }
    }
}
