/*
 * Who is notified about a saga: nobody, a user or a tenant.
 */
namespace TELTATRO.Messaging.Core.Workflow
{
    public enum SagaNotificationTargetType
    {
        DoNotNotify,
        User,
        Tenant,
    }
}
