namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    /// <summary>
    /// Topic config for a KnownService instance
    /// </summary>
    public class KnownServiceTopicMessagingConfiguration : TopicMessagingConfiguration
    {
        /// <summary>
        /// The topic name is the enum member name lower-cased, e.g. KnownService.CRUD gives "crud".
        /// </summary>
        public KnownServiceTopicMessagingConfiguration(KnownService knownService, string sessionRoutingIdentifier) : base(knownService.ToString(), sessionRoutingIdentifier)
        {
        }
    }
}
