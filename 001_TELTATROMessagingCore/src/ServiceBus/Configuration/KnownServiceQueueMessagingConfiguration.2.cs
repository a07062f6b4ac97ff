/*
 * Queue configuration named after a known service. For example, DocumentBuilder with routing slips
 * gives documentbuilder-rs-inbox and documentbuilder-rs-outbox.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    public class KnownServiceQueueMessagingConfiguration : QueueMessagingConfiguration
    {
        public KnownServiceQueueMessagingConfiguration(
            KnownService knownService,
            bool useRoutingSlipWorkflows
            ) : base(knownService.ToString(), useRoutingSlipWorkflows)
        {

        }
    }
}
