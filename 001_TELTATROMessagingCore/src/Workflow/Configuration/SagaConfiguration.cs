/*
 * A plain settings object for a whole saga: tenant, tags, creator, an array of per-task
 * configurations and the type of notification target.
 */
namespace TELTATRO.Messaging.Core.Workflow.Configuration
{
    public class SagaConfiguration
    {
        public string TenantCode { get; set; }
        public string Tags { get; set; }
        public string CreatedBy { get; set; }

        public SagaTaskConfiguration[] Tasks { get; set; }

        public SagaNotificationTargetType SagaNotificationTargetType { get; set; }
    }
}
