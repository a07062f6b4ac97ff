/*
 * Holds one recurring job's settings: identity, tenant, tags, cron schedule and the saga tasks it
 * runs.
 */
using System.Collections.Generic;
using TELTATRO.Messaging.Core.Workflow.Configuration;

namespace TELTATRO.Messaging.UI.Components.Model;

public class RecurringJobConfiguration
{
    public string JobID { get; set; }
    public string JobName { get; set; }
    public string TenantCode { get; set; }
    public string Tags { get; set; }
    public string CronExpression { get; set; }
    public IEnumerable<SagaTaskConfiguration> Tasks { get; set; }

    public bool IsForAllTenant()
    {
        // Only a TenantCode of exactly "*" returns true; null, empty or any other code returns
        // false.
        return TenantCode == "*";
    }
}
