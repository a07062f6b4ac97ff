/*
 * Holds the read-only list of recurring Hangfire job configurations, loaded together as one
 * catalog.
 */
using System.Collections.Generic;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration
{
    public class HangfireRecurringJobCatalog
    {
        public IReadOnlyList<HangfireRecurringJobConfiguration> HangfireRecurringJobs { get; set; }
    }
}
