/*
 * Chooses a saga's notification target; DoNotNotify is zero, the default.
 */
namespace TELTATRO.Messaging.Core.Workflow;

public enum SagaNotificationTargetType
{
   DoNotNotify,
   User,
   Tenant,
}
