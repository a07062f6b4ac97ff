/*
 * Supplies an IAppConfiguration whose read-only members are fixed: an empty cleanup cron and
 * tenant job registration switched off.
 */
using TELTATRO.Messaging.SagaExecutionCoordinator.Configuration;

namespace TELTATRO.Messaging.UI.Components.Fallbacks;

internal sealed class NotConfiguredAppConfiguration : IAppConfiguration
{
    public string StatusReportsCleanUpJobCron => string.Empty;

    public bool RegisterTenantJobs => false;

    /// <summary>
    /// Stays zero until a caller sets it.
    /// </summary>
    public int CleanupStatusReportsAfterDaysCount { get; set; }

    public string EventLoggerType { get; set; } = string.Empty;

    public string Tags { get; set; } = string.Empty;
}
