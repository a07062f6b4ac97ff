/*
 * Tests the manual-run button, WaitingAckJobClient and the tenant checks on recurring jobs against
 * Hangfire's in-memory storage. No Hangfire server runs, so an enqueued job stays enqueued until a
 * test settles it. The storage is static and shared by every test in the class, so tests find
 * their own jobs by their arguments. The button tests register a background job client on that
 * storage, render the component with bUnit and shorten its timer so that state changes show up
 * within the waits.
 */
using Bunit;
using Hangfire;
using Hangfire.InMemory;
using Hangfire.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState;
using TELTATRO.Messaging.UI.Components;

namespace TELTATRO.Messaging.Tests.UI;

/// <summary>Runs against Hangfire's in-memory storage, set once as the global job storage the code reads.</summary>
public class HangfireJobTests : BunitContext
{
    /// <summary>
    /// Assigned to JobStorage.Current in the same expression, so code that reads the global storage
    /// and tests that read Storage see the same jobs.
    /// </summary>
    private static readonly JobStorage Storage = JobStorage.Current = new InMemoryStorage();

    /// <summary>
    /// The job type the button enqueues; Execute does nothing, since no server ever runs it.
    /// </summary>
    public sealed class RecordingJob : WaitingAckJobBase
    {
        public override Task Execute(string workflowName, string tenantCode, string tenantJobID, IDictionary<string, object> parameters,
            PerformContext performContext, IJobCancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Null when the storage has no job with that ID.
    /// </summary>
    private static string State(string jobId) => Storage.GetConnection().GetJobData(jobId)?.State;

    [Fact]
    public void ManualRunAsksForTheTypedAnswerEnqueuesTheJobAndEnablesAgainWhenItSucceeds()
    {
        Services.AddSingleton<IBackgroundJobClient>(new BackgroundJobClient(Storage));
        Services.AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        // The tenant code is padded on purpose: the enqueued arguments keep it as given, while the
        // tenant job ID is built from the trimmed code.
        var button = Render<ManualRunHangfireJobButton<RecordingJob>>(parameters => parameters
            .Add(p => p.TenantCode, " ACME ").Add(p => p.WorkflowName, "PurgeArchive").Add(p => p.ButtonTextWhenEnabled, "Run now")
            .Add(p => p.IsConfirmationRequired, true).Add(p => p.ConfirmationAnswerText, "PURGE"));
        button.WaitForAssertion(() => Assert.Equal("Run now", button.Find(".e-card-actions button").TextContent));
        // Lets the button notice job state changes every 50 ms, well within the waits below.
        button.Instance.Timer.Interval = 50;

        button.Find(".e-card-actions button").Click();
        Assert.False(button.Find(".e-dialog").HasAttribute("hidden"));
        var yes = () => button.Find(".e-footer-content button.e-primary");
        // "Yes" stays disabled until the typed answer matches ConfirmationAnswerText.
        Assert.True(yes().HasAttribute("disabled"));
        button.Find(".e-dlg-content input").Input("PURGE");
        yes().Click();

        Assert.True(button.Find(".e-dialog").HasAttribute("hidden"));
        // Picked out by its first argument, since the shared storage may hold other tests' jobs.
        // The first three arguments are workflow name, tenant code and tenant job ID:
        // "PurgeArchive", " ACME ", "ACME:PurgeArchive".
        var job = Storage.GetMonitoringApi().EnqueuedJobs("default", 0, 100).Single(j => j.Value.Job.Args[0] as string == "PurgeArchive");
        Assert.Equal(["PurgeArchive", " ACME ", "ACME:PurgeArchive"], job.Value.Job.Args.Take(3));
        button.WaitForAssertion(() => Assert.Equal("In Progress..", button.Find(".e-card-actions button").TextContent));
        Assert.True(button.Find(".e-card-actions button").HasAttribute("disabled"));

        // Settling the job from outside Hangfire is what lets the button enable again; the
        // ten-second wait covers a timer tick and the re-render.
        WaitingAckJobClient.MarkAsSucceeded(job.Key, "done", 1, 1);
        button.WaitForAssertion(() => Assert.Equal("Run now", button.Find(".e-card-actions button").TextContent), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ATickWithoutAWorkflowNameIsReportedToTheRenderer()
    {
        Services.AddSingleton<IBackgroundJobClient>(new BackgroundJobClient(Storage));
        Services.AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        // A blank workflow name still renders; the failure surfaces only on a timer tick.
        var button = Render<ManualRunHangfireJobButton<RecordingJob>>(parameters => parameters.Add(p => p.WorkflowName, " "));
        button.WaitForState(() => button.Instance.Timer != null);

        button.Instance.Timer.Interval = 50;

        // The exception thrown on the tick is expected to reach the renderer as an unhandled
        // exception.
        Assert.IsType<ArgumentNullException>(await Renderer.UnhandledException.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void WaitingAckJobClientSettlesAJobFromOutsideHangfire()
    {
        var client = new BackgroundJobClient(Storage);
        string Enqueue() => client.Enqueue<RecordingJob>(job => job.Execute("W", "ACME", "ACME:W", null, null, null));
        // Three separate jobs, one for each way of settling.
        var (succeeded, failed, deleted) = (Enqueue(), Enqueue(), Enqueue());

        WaitingAckJobClient.MarkAsSucceeded(succeeded, null, 0, 0);
        WaitingAckJobClient.MarkAsFailed(failed, new InvalidOperationException("no ack"));
        WaitingAckJobClient.MarkAsDeleted(deleted);

        // The state names Hangfire stores after each settling call.
        Assert.Equal(("Succeeded", "Failed", "Deleted"), (State(succeeded), State(failed), State(deleted)));
    }

    [Theory]
    [InlineData("*", true, false)]
    [InlineData("T*Billing", false, true)]
    [InlineData("ACME", false, false)]
    public void RecurringJobsTellWhichTenantsTheyAreFor(string tenantCode, bool allTenants, bool dataStoreTag)
    {
        var job = new HangfireRecurringJobConfiguration { SagaConfiguration = new SagaConfiguration { TenantCode = tenantCode } };

        Assert.Equal((allTenants, dataStoreTag), (job.IsForAllTenants(), job.IsForTenantsWithDataStoreTag()));
    }
}
