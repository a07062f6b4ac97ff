/*
 * Raised when a context notification was not published; the message names the notification, its
 * source and the publisher's reply, with the publisher's exception inner.
 */
using TELTATRO.Messaging.Core.Notifications;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.Core.Exceptions;

public class ContextNotificationNotPublishedException
   : Exception
{
   public ContextNotificationNotPublishedException(
      ContextNotification contextNotification,
      EnqueueTaskResponse response)
      : base($"Notification {contextNotification.NotificationID} from '{contextNotification.SourceContext}' was not published: {response.Message}", response.Exception)
   {
   }
}
