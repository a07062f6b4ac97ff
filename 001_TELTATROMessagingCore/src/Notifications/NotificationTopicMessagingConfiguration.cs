/*
 * Builds the topic configuration for one source context from a lower-cased topic name and an
 * optional trimmed, lower-cased durable subscription name; DurableSubscriptionName returns the
 * base SessionRoutingIdentifier.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.Notifications;

public class NotificationTopicMessagingConfiguration
   : TopicMessagingConfiguration
{
   private const string TopicSuffix = "-notifications";

   public string DurableSubscriptionName => SessionRoutingIdentifier;

   public NotificationTopicMessagingConfiguration(
      string sourceContext,
      string? durableSubscriptionName = null)
      : base(TopicNameFor(sourceContext), durableSubscriptionName?.Trim().ToLowerInvariant())
   {
   }

   public static string TopicNameFor(string sourceContext)
   {
      // " CRUD " becomes "crud-notifications"; a null context yields just "-notifications",
      // because null concatenates as empty text.
      return sourceContext?.Trim().ToLowerInvariant() + TopicSuffix;
   }
}
