/*
 * Drives the jobs page through editing, validating, saving, cancelling and viewing the tasks of
 * one recurring job held in an InMemoryJobHost. xUnit creates a new instance per test, so each
 * test starts with a fresh host holding only the seeded "nightly" job. The host backs every
 * service the page uses, so saves show in its Jobs list and registry calls show in Registrations
 * in the order they were made.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.UI.Components.Pages;

namespace TELTATRO.Messaging.Tests.UI;

public class JobsPageTests : BunitContext
{
    private readonly InMemoryJobHost _host = new();

    /// <summary>
    /// The seeded job has one cron expression, tenant "ACME", tag "billing" and one ETL task whose
    /// JobName parameter the task view shows.
    /// </summary>
    public JobsPageTests()
    {
        _host.Jobs.Add(new HangfireRecurringJobConfiguration
        {
            ID = "nightly", Name = "NightlyInvoices", CronExpressions = ["0 2 * * *"],
            SagaConfiguration = new SagaConfiguration
            {
                TenantCode = "ACME", Tags = "billing",
                Tasks = [new SagaTaskConfiguration { ServiceName = KnownService.ETLRunner, PublishToQueueName = "etl-in", Parameters = new() { ["JobName"] = "LoadInvoices" } }],
            },
        });
        // One host answers as loader, writer, registrar and tenant catalog, so what the page saves
        // and registers can be read back from a single object.
        Services.AddSingleton<IHangfireRecurringJobConfigurationLoader>(_host);
        Services.AddSingleton<IHangfireRecurringJobConfigurationWriter>(_host);
        Services.AddSingleton<IJobRegistrar>(_host);
        Services.AddSingleton<ITenantCatalog>(_host);
    }

    /// <summary>
    /// Waits for the table to list the seeded job, since the page loads it asynchronously, then
    /// opens its edit dialog and waits for the cron field.
    /// </summary>
    private IRenderedComponent<JobsPage> OpenEditor()
    {
        var page = Render<JobsPage>();
        page.WaitForAssertion(() => Assert.Contains("NightlyInvoices", page.Find("#Configurations tbody").TextContent));
        page.Find("#Configurations tbody button[title=Edit]").Click();
        page.WaitForAssertion(() => page.Find("#edit-cron-expression"));
        return page;
    }

    /// <summary>
    /// Joined with "|" so that both the order and the text of the validation messages are compared;
    /// an empty string means the form is valid.
    /// </summary>
    private static string Messages(IRenderedComponent<JobsPage> page) => string.Join("|", page.FindAll(".e-validation-messages li").Select(m => m.TextContent));

    [Fact]
    public void EditingAJobValidatesItThenSavesAndSchedulesItAgain()
    {
        var page = OpenEditor();

        // Each field is validated as it changes; "every night" is not a cron expression, and
        // "NOPE" is not in the tenant catalog.
        page.Find("#edit-cron-expression").Change("every night");
        page.Find("#edit-tenant-code").Change("NOPE");
        Assert.Equal("Invalid cron expression|Invalid tenant code", Messages(page));
        // Saving an invalid form neither schedules nor unschedules anything.
        page.Find(".edit-job-dialog-content .btn-primary").Click();
        Assert.Empty(_host.Registrations);

        page.Find("#edit-tenant-code").Change("*");
        page.Find("#edit-cron-expression").Change("0 3 * * *");
        Assert.Equal("", Messages(page));
        page.Find(".edit-job-dialog-content .btn-primary").Click();

        page.WaitForAssertion(() => Assert.Empty(page.FindAll("#edit-cron-expression")));
        // Saving unregisters the job under its old tenant before registering it under the new
        // tenant and cron; the seeded tag survives the edit.
        Assert.Equal(["-nightly:ACME", "+nightly:*:0 3 * * *"], _host.Registrations);
        Assert.Equal(("*", "billing"), (_host.Jobs[0].SagaConfiguration.TenantCode, _host.Jobs[0].SagaConfiguration.Tags));
        Assert.Contains("0 3 * * *", page.Find("#Configurations tbody").TextContent);
    }

    [Fact]
    public void SavingWithoutEditingValidatesTheWholeJob()
    {
        // Changed before the page loads, so the bad value comes from storage and not from an edit.
        _host.Jobs[0].SagaConfiguration.TenantCode = "GONE";
        var page = OpenEditor();

        // With no field touched, saving still validates every field and finds the stored tenant
        // code unknown.
        page.Find(".edit-job-dialog-content .btn-primary").Click();

        Assert.Equal("Invalid tenant code", Messages(page));
        Assert.Empty(_host.Registrations);
    }

    /// <summary>
    /// With "*" and the catalog's three tenants, either one expression or exactly three (one per
    /// tenant) is accepted, while two or four are refused; a single tenant takes exactly one
    /// expression.
    /// </summary>
    [Theory]
    [InlineData("*", "0 1 * * *,0 2 * * *,0 3 * * *", "")]
    [InlineData("*", "0 1 * * *,0 2 * * *", "Either provide only one default expression, or 3 expressions (one per tenant) comma separated")]
    [InlineData("*", "0 1 * * *,0 2 * * *,0 3 * * *,0 4 * * *", "Either provide only one default expression, or 3 expressions (one per tenant) comma separated")]
    [InlineData("BETA", "0 1 * * *,0 2 * * *", "Provide only one expression!")]
    public void CronExpressionsAreCountedAgainstTheTenants(string tenant, string crons, string message)
    {
        var page = OpenEditor();

        page.Find("#edit-tenant-code").Change(tenant);
        page.Find("#edit-cron-expression").Change(crons);

        Assert.Equal(message, Messages(page));
    }

    [Fact]
    public void CancellingLeavesTheJobAsItWas()
    {
        var page = OpenEditor();

        page.Find("#edit-tenant-code").Change("BETA");
        // The secondary button cancels, discarding the tenant change made in the dialog.
        page.Find(".edit-job-dialog-content .btn-secondary").Click();

        page.WaitForAssertion(() => Assert.Empty(page.FindAll("#edit-tenant-code")));
        Assert.Contains("ACME", page.Find("#Configurations tbody").TextContent);
        Assert.Empty(_host.Registrations);
    }

    [Fact]
    public void ViewTasksShowsTheJobsTasksAndTheirParameters()
    {
        var page = Render<JobsPage>();
        page.WaitForAssertion(() => page.Find("#Configurations tbody button[title='View tasks']"));

        page.Find("#Configurations tbody button[title='View tasks']").Click();

        var dialog = page.Find("#saga-tasks-dialog");
        Assert.False(dialog.HasAttribute("hidden"));
        Assert.Contains("ETLRunner", dialog.TextContent);
        // The task's parameters appear only once its detail row is expanded.
        dialog.QuerySelector("button.e-detail-toggle").Click();
        Assert.Contains("LoadInvoices", page.Find("#saga-tasks-dialog .e-detailrow").TextContent);
    }
}
