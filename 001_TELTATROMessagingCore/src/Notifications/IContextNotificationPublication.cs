using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Notifications;

/// <summary>
///    The boundary between emitting a ContextNotification and routing it to the bus.  The database-writing
///    code calls Publish once it has staged a notification; the publication enriches the notification's routing
///    metadata (tenant code, schema version) and hands it to the configured bus topic.
///
///    Implementations are registered when a host composes the notification subsystem (see
///    TELTATRO.Messaging.SqlServer's RegisterSqlServerContextNotificationPublication).  Where no implementation is
///    registered, the producing service simply publishes nothing - notifications are opt-in.  (The two
///    implementations that were applied - the real publication and a null no-op - moved here when this was
///    promoted to a shared contract.)
/// </summary>
public interface IContextNotificationPublication
{
   /// <summary>
   /// The null implementation completes at once and discards the notification, so a finished
   /// Publish does not mean anything reached the bus.
   /// </summary>
   Task Publish(ContextNotification contextNotification);
}
