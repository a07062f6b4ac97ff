using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Notifications;

/// <summary>
///    A no-op notification publication. Used when the notification system is not configured for a host.  Any
///    writer that publishes against it simply discards the notification.
/// </summary>
public sealed class NullContextNotificationPublication : IContextNotificationPublication
{
   /// <summary>
   /// Completes at once without touching the notification, so callers can await it unconditionally.
   /// </summary>
   public Task Publish(ContextNotification contextNotification)
   {
      return Task.CompletedTask;
   }
}
