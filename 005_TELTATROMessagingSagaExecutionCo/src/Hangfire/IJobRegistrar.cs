using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire
{
    /// <summary>
    /// Schedules the configured recurring jobs with Hangfire, and takes them off again.
    /// </summary>
    public interface IJobRegistrar
    {
        void RegisterConfigurableJobs(HangfireRecurringJobCatalog hangfireRecurringJobCatalog);

        void RegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob);

        void UnRegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob);
    }
}
