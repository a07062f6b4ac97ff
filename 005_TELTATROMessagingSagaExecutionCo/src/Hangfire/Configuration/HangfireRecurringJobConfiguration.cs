/*
 * Describes one recurring job by identifier, name, cron expressions and saga configuration, and
 * classifies its scope from the saga's tenant code.
 */
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration
{
    public class HangfireRecurringJobConfiguration
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string[] CronExpressions { get; set; }

        public SagaConfiguration SagaConfiguration { get; set; }

        public bool IsForAllTenants()
        {
            // True only when the tenant code is exactly "*".
            return SagaConfiguration.TenantCode == "*";
        }

        public bool IsForTenantsWithDataStoreTag()
        {
            // Matches any tenant code that begins with "T*", such as "T*eu".
            return SagaConfiguration.TenantCode.StartsWith("T*");
        }
    }
}
