/*
 * Supplies a recurring-job writer that refuses every save.
 */
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.UI.Components.Fallbacks;

internal sealed class NotConfiguredHangfireRecurringJobConfigurationWriter : IHangfireRecurringJobConfigurationWriter
{
    /// <summary>
    /// Not async, so the exception is thrown at the call itself before any Task exists, on each
    /// call.
    /// </summary>
    public Task Save(HangfireRecurringJobConfiguration hangfireRecurringJob)
    {
        throw new NotSupportedException(
            "No SEC job store is configured in this shell — saving recurring job configurations is disabled. " +
            "A production shell registers a real writer.");
    }
}
