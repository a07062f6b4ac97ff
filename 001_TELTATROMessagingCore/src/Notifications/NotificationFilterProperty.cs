namespace TELTATRO.Messaging.Core.Notifications;

/// <summary>
///    The message-property keys a notification carries as headers, and the topic filter rules select on.  This
///    is the contract between the notification producer (which stamps these headers onto the bus message) and
///    every consumer's topic filter, which evaluates SQL predicates against these same property names.  Use
///    these constants rather than string literals at both the producer and the filter-rule definitions, so the
///    names cannot drift apart - a rule that names a property the message does not actually carry simply never
///    matches, with no error.
/// </summary>
public static class NotificationFilterProperty
{
   /// <summary>
   ///    The source context that emitted the notification - the value the producer sets on the publication
   ///    (e.g. "CRUD"), and what a host's default subscription rule filters on.
   /// </summary>
   public const string SourceContext = "SourceContext";

   /// <summary>
   ///    The stamp-cased notification type text, e.g. "EntityRead" or "EntityAdded".  Filter rules usually
   ///    name the exact notification types they are interested in rather than testing a property prefix.
   /// </summary>
   public const string NotificationType = "NotificationType";

   /// <summary>
   ///    The TELTATRO tenant the notification belongs to.  Empty for notifications from host-tier services not
   ///    running on behalf of a specific tenant.
   /// </summary>
   public const string TenantCode = "TenantCode";

   /// <summary>
   ///    The schema version the producing service was built against.
   /// </summary>
   public const string SchemaVersion = "SchemaVersion";

   /// <summary>
   ///    The notification's own identity, as text.  Equal to the outbox row's ID, so a consumer can de-dupe.
   /// </summary>
   public const string NotificationID = "NotificationID";
}
