/*
 * Topic configuration named after a known service. For example, ETLRunner gives the topic
 * etlrunner, and the given session routing identifier is the subscriber channel.
 */
namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    public class KnownServiceTopicMessagingConfiguration : TopicMessagingConfiguration
    {
        public KnownServiceTopicMessagingConfiguration(
            KnownService knownService,
            string sessionRoutingIdentifier
        ) : base(knownService.ToString(), sessionRoutingIdentifier)
        {

        }
    }
}
