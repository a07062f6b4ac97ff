/*
 * Lists the recurring jobs from the loader and saves edits back. Load fills two views of one
 * catalog: _configurations, keyed by job ID, holds the stored entries that Save copies unedited
 * fields from, and _jobs holds the flat records the page edits. Save writes first and reschedules
 * only after the write succeeds.
 */
using Microsoft.AspNetCore.Components;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.UI.Components.Model;

namespace TELTATRO.Messaging.UI.Components;

public partial class HangfireJobConfigurations
{
    [Inject] private IHangfireRecurringJobConfigurationLoader Loader { get; set; }
    [Inject] private IHangfireRecurringJobConfigurationWriter Writer { get; set; }
    [Inject] private IJobRegistrar JobRegistrar { get; set; }

    private Dictionary<string, HangfireRecurringJobConfiguration> _configurations;
    private IList<RecurringJobConfiguration> _jobs;
    private string _error;

    protected override Task OnInitializedAsync() => Load();

    private async Task Load()
    {
        var catalog = await Loader.Load();
        // ToDictionary throws when two catalog jobs share an ID, so job IDs must be unique.
        _configurations = catalog.HangfireRecurringJobs.ToDictionary(job => job.ID);
        // Cron expressions are joined with commas for editing; Save splits them back on commas.
        _jobs = catalog.HangfireRecurringJobs.Select(job => new RecurringJobConfiguration
        {
            JobID = job.ID,
            JobName = job.Name,
            TenantCode = job.SagaConfiguration?.TenantCode,
            Tags = job.SagaConfiguration?.Tags,
            CronExpression = string.Join(",", job.CronExpressions ?? []),
            Tasks = job.SagaConfiguration?.Tasks,
        }).ToList();
    }

    /// <summary>
    /// Saves the edited job, then schedules it again under its new tenant and cron. A host with no job store
    /// refuses the save: the refusal is shown and the list goes back to what is stored.
    /// </summary>
    private async Task Save(RecurringJobConfiguration record)
    {
        // The record comes from _jobs, whose IDs are this dictionary's keys; an unknown ID throws
        // KeyNotFoundException.
        var stored = _configurations[record.JobID];
        // Only tenant, tags and cron come from the form; name, creator, tasks and notification
        // target are kept from the stored entry. Example: cron text "x, ,y" gives two expressions,
        // because the blank entry is trimmed to empty and dropped.
        var updated = new HangfireRecurringJobConfiguration
        {
            ID = stored.ID,
            Name = stored.Name,
            CronExpressions = record.CronExpression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            SagaConfiguration = new SagaConfiguration
            {
                TenantCode = record.TenantCode?.Trim(),
                Tags = record.Tags,
                CreatedBy = stored.SagaConfiguration?.CreatedBy,
                Tasks = stored.SagaConfiguration?.Tasks,
                SagaNotificationTargetType = stored.SagaConfiguration?.SagaNotificationTargetType ?? default,
            },
        };
        // Only NotSupportedException is handled here; any other failure from the writer propagates
        // before any rescheduling.
        try
        {
            await Writer.Save(updated);
        }
        catch (NotSupportedException exception)
        {
            _error = exception.Message;
            // Reloading discards the unsaved edit, so the list matches the store again.
            await Load();
            return;
        }
        _error = null;
        // The old schedules come off before the new ones go on: with the registrar in this
        // document, schedule IDs include the tenant, so after a tenant change the old tenant's
        // schedule would otherwise stay registered.
        JobRegistrar.UnRegisterConfigurableJob(stored);
        JobRegistrar.RegisterConfigurableJob(updated);
        // Keeping the dictionary current makes a later save of this job start from the new entry
        // and unregister its new schedules.
        _configurations[updated.ID] = updated;
    }
}
