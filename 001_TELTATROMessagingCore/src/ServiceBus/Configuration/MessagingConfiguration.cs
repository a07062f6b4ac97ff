namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    /// <summary>
    /// Messaging configuration definition for use in super classes 
    /// that include messaging features
    /// </summary>
    public abstract class MessagingConfiguration
    {
        /// <summary>
        /// Queue configurations map the two channels to inbox and outbox. Topic configurations map
        /// them to the topic name and the session routing identifier.
        /// </summary>
        public abstract MessageExchangeType MessageExchangeType { get; }
        public abstract string MessageExchangePublishersChannelName { get; }
        public abstract string MessageExchangeSubscribersChannelName { get; }
    }
}
