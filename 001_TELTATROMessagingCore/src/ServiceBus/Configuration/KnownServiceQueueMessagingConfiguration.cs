namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    /// <summary>
    /// Queue config for a KnownService instance
    /// </summary>
    public class KnownServiceQueueMessagingConfiguration : QueueMessagingConfiguration
    {
        /// <summary>
        /// The channel names come from the enum member name, e.g. KnownService.CRUD gives
        /// "crud-rs-inbox" when routing slips are used.
        /// </summary>
        public KnownServiceQueueMessagingConfiguration(KnownService knownService, bool useRoutingSlipWorkflows) : base(knownService.ToString(), useRoutingSlipWorkflows)
        {
        }
    }
}
