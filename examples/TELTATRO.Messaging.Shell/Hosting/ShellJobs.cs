/*
 * Expands each catalog job into one Hangfire recurring job per tenant, with IDs of the form
 * jobID:tenant, each calling ShellWorkflowJob.Execute with the job's name and that tenant. When a
 * schedule fires, Hangfire resolves ShellWorkflowJob, which reloads the catalog, finds the entry
 * by name, builds the saga and walks its tasks. It publishes the whole saga to the notification
 * channel before and after each timed task.
 */
using Hangfire;
using Hangfire.Server;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState;

namespace TELTATRO.Messaging.Shell.Hosting;

/// <summary>
/// Schedules each configured job with Hangfire's recurring jobs: one per tenant it is for ("*" is every tenant in
/// the catalog, each with its own expression when one is given per tenant).
/// </summary>
internal sealed class HangfireJobRegistrar(IRecurringJobManager recurringJobs, ITenantCatalog tenantCatalog) : IJobRegistrar
{
    public void RegisterConfigurableJobs(HangfireRecurringJobCatalog hangfireRecurringJobCatalog)
    {
        foreach (var job in hangfireRecurringJobCatalog.HangfireRecurringJobs)
        {
            RegisterConfigurableJob(job);
        }
    }

    public void RegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob)
    {
        foreach (var (id, tenant, cron) in Schedules(hangfireRecurringJob))
        {
            // AddOrUpdate with an existing ID replaces that schedule. The parameters argument
            // stays null, and Hangfire supplies the perform context and token at run time; tenant
            // t1 and job Nightly give tenantJobID "t1:Nightly".
            recurringJobs.AddOrUpdate<ShellWorkflowJob>(id, job => job.Execute(hangfireRecurringJob.Name, tenant, $"{tenant}:{hangfireRecurringJob.Name}", null, null, null), cron);
        }
    }

    public void UnRegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob)
    {
        // Removes the same IDs that registration built; removing an ID that is not registered does
        // nothing.
        foreach (var (id, _, _) in Schedules(hangfireRecurringJob))
        {
            recurringJobs.RemoveIfExists(id);
        }
    }

    internal IEnumerable<(string Id, string Tenant, string Cron)> Schedules(HangfireRecurringJobConfiguration job)
    {
        // A single-tenant job needs its SagaConfiguration, or reading TenantCode throws.
        var tenants = job.IsForAllTenants() ? tenantCatalog.AllTenants.Keys.ToList() : [job.SagaConfiguration.TenantCode];
        var crons = job.CronExpressions;
        // Example: tenants a, b and c with crons [x, y, z] give a→x, b→y, c→z; with any other
        // count every tenant gets crons[0], so an empty list throws when the result is enumerated.
        return tenants.Select((tenant, i) => ($"{job.ID}:{tenant}", tenant, crons.Length == tenants.Count ? crons[i] : crons[0]));
    }
}

/// <summary>
/// The shell's workflow job: builds the workflow's saga from its catalog entry for the tenant it runs for, then
/// does the workflow engine's part of telling its notification target about it: each task's state, in progress and
/// then done, goes to the notification channel.
/// </summary>
public class ShellWorkflowJob(IHangfireRecurringJobConfigurationLoader loader, IErrorLogger errorLogger, IServiceBusPublisherFactory<Saga> publishers)
    : WaitingAckJobBase
{
    /// <summary>
    /// The time each task is held in progress before it is marked successful.
    /// </summary>
    private static readonly TimeSpan TaskDuration = TimeSpan.FromSeconds(2);

    public override async Task Execute(string workflowName, string tenantCode, string tenantJobID, IDictionary<string, object> parameters,
        PerformContext performContext, IJobCancellationToken cancellationToken)
    {
        // Matches by name, not ID; Single throws when no catalog job, or more than one, has this
        // name.
        var configuration = (await loader.Load()).HangfireRecurringJobs.Single(job => job.Name == workflowName).SagaConfiguration;
        // The tenant comes from the schedule, not the catalog entry, so a "*" job builds a
        // separate saga for each concrete tenant.
        var sagaConfiguration = new SagaConfiguration
        {
            TenantCode = tenantCode?.Trim(),
            Tags = configuration.Tags,
            CreatedBy = configuration.CreatedBy,
            Tasks = configuration.Tasks,
            SagaNotificationTargetType = configuration.SagaNotificationTargetType,
        };
        var saga = new SagaBuilder(workflowName, sagaConfiguration).AddTasks(sagaConfiguration.Tasks).Saga;
        // A null perform context, as when Execute is called directly, leaves HangfireID null.
        saga.HangfireID = performContext?.BackgroundJob.Id;
        errorLogger.AddToSystemLog($"{tenantJobID}: built saga {saga.InstanceID} with {saga.TaskCount} tasks (Hangfire job {saga.HangfireID}).");

        var notifications = publishers.CreateMessagePublisher(new KnownServiceTopicMessagingConfiguration(KnownService.NotificationChannel, null));
        // Each pass takes the first task not yet completed; this job never leaves the success
        // track, so compensating tasks are never reached.
        while (saga.CurrentTask is { } task)
        {
            task.Status = WorkflowTaskStatus.InProgress;
            // Each message carries the whole saga, so a subscriber sees every task's state, not
            // only the one that changed.
            await notifications.EnqueueMessage(saga);
            await Task.Delay(TaskDuration);
            task.Status = WorkflowTaskStatus.Success;
            await notifications.EnqueueMessage(saga);
            task.DateCompleted = DateTime.UtcNow;
        }
    }
}
