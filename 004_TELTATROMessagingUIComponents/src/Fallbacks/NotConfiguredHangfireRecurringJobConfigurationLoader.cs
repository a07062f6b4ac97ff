/*
 * Supplies a recurring-job loader that has no store to read from.
 */
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.UI.Components.Fallbacks;

internal sealed class NotConfiguredHangfireRecurringJobConfigurationLoader : IHangfireRecurringJobConfigurationLoader
{
    /// <summary>
    /// Returns an already completed task holding a catalog with an empty job list, so callers
    /// enumerate no jobs.
    /// </summary>
    public Task<HangfireRecurringJobCatalog> Load()
    {
        return Task.FromResult(new HangfireRecurringJobCatalog
                               {
                                   HangfireRecurringJobs = []
                               });
    }
}
