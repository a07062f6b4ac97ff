/*
 * Keeps a host's recurring jobs, registrations and tenant list in memory by implementing the
 * loader, writer, registrar and tenant catalog at once, so one instance can back every service a
 * component asks for. Registrations are recorded as strings, "+" for register and "-" for
 * unregister, such as "+nightly:*:0 3 * * *" and "-nightly:ACME".
 */
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.Tests.UI;

/// <summary>What a host hands the plug-in, kept in memory so the tests can see what the components did with it.</summary>
public sealed class InMemoryJobHost : IHangfireRecurringJobConfigurationLoader, IHangfireRecurringJobConfigurationWriter, IJobRegistrar, ITenantCatalog
{
    public List<HangfireRecurringJobConfiguration> Jobs { get; } = new();
    public List<string> Registrations { get; } = new();

    /// <summary>
    /// Three tenants; the jobs page checks a "*" job's cron expressions against this count.
    /// </summary>
    public IReadOnlyDictionary<string, string> AllTenants { get; } = new Dictionary<string, string> { ["ACME"] = "Acme", ["BETA"] = "Beta", ["GAMMA"] = "Gamma" };

    /// <summary>
    /// Load hands out a new list, so the component's catalog is separate from Jobs, although the
    /// job objects are shared.
    /// </summary>
    public Task<HangfireRecurringJobCatalog> Load() => Task.FromResult(new HangfireRecurringJobCatalog { HangfireRecurringJobs = Jobs.ToList() });

    public Task Save(HangfireRecurringJobConfiguration job)
    {
        // Replaces by ID, so the job must already be stored: an unknown ID gives index -1 and the
        // list indexer throws.
        Jobs[Jobs.FindIndex(stored => stored.ID == job.ID)] = job;
        return Task.CompletedTask;
    }

    public void RegisterConfigurableJobs(HangfireRecurringJobCatalog catalog) => catalog.HangfireRecurringJobs.ToList().ForEach(RegisterConfigurableJob);
    public void RegisterConfigurableJob(HangfireRecurringJobConfiguration job) => Registrations.Add($"+{job.ID}:{job.SagaConfiguration.TenantCode}:{string.Join(",", job.CronExpressions)}");
    public void UnRegisterConfigurableJob(HangfireRecurringJobConfiguration job) => Registrations.Add($"-{job.ID}:{job.SagaConfiguration.TenantCode}");
}
