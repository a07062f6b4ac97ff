/*
 * Derives a service's inbox and outbox queue names from its lower-cased name, with an extra "rs"
 * segment for routing-slip workflows.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    using System;

    /// <summary>
    /// Queue config
    /// </summary>
    public class QueueMessagingConfiguration : MessagingConfiguration
    {
        public override MessageExchangeType MessageExchangeType => MessageExchangeType.Queue;

        public override string MessageExchangePublishersChannelName { get; }
        public override string MessageExchangeSubscribersChannelName { get; }

        /// <summary>
        /// The inbox is the publishers' channel and the outbox is the subscribers' channel.
        /// </summary>
        public string InboxName => MessageExchangePublishersChannelName;

        public string OutboxName => MessageExchangeSubscribersChannelName;

        public QueueMessagingConfiguration(string serviceName, bool useRoutingSlipWorkflows)
        {
            // For "CRUD" this gives "crud-rs-inbox" and "crud-rs-outbox" with routing slips,
            // otherwise "crud-inbox" and "crud-outbox".
            var routingSlipQueueSegment = useRoutingSlipWorkflows ? "-rs-" : "-";

            this.MessageExchangePublishersChannelName = serviceName.ToLower() + routingSlipQueueSegment + "inbox";
            this.MessageExchangeSubscribersChannelName = serviceName.ToLower() + routingSlipQueueSegment + "outbox";
        }
    }
}
