namespace TELTATRO.Messaging.SagaExecutionCoordinator.Configuration
{
    /// <summary>
    /// The coordinator's own settings: the status-report clean-up job and whether per-tenant jobs are registered.
    /// </summary>
    public interface IAppConfiguration
    {
        string StatusReportsCleanUpJobCron { get; }

        bool RegisterTenantJobs { get; }

        int CleanupStatusReportsAfterDaysCount { get; set; }

        string EventLoggerType { get; set; }

        string Tags { get; set; }
    }
}
