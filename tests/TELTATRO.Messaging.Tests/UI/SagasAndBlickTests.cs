/*
 * Covers the sagas page, which reads from a saga repository for the configured tenant, and the
 * MessagingBlick plug-in's services, pages and widget. The first test backs the page with
 * SagaRepositoryOf, which filters a fixed set of sagas by tenant and saga name and records what it
 * was asked. The second builds a bare service collection as a host would, lets the blick add its
 * services and starts every hosted service that results.
 */
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.Tests.Core;
using TELTATRO.Messaging.UI.Components;
using TELTATRO.Messaging.UI.Components.Configuration;
using TELTATRO.Messaging.UI.Components.Pages;

namespace TELTATRO.Messaging.Tests.UI;

public class SagasAndBlickTests : BunitContext
{
    [Fact]
    public void SagasPageListsTheNamedSagasOfTheConfiguredTenantAndShowsTheSelectedOne()
    {
        // Two tasks with the first marked succeeded, which the row shows as "1 of 2".
        var done = SagaBuildingTests.NewBuilder("ACME").AddETLTask(ETLTaskParameters.Create("Load", null, "Store"), null, null)
            .AddUserNotifyProgressTask(UserNotificationTaskParameters.Create(100)).Saga;
        done.Tasks[0].WorkflowTask.Status = WorkflowTaskStatus.Success;
        done.Tasks[0].WorkflowTask.DateCompleted = DateTime.UtcNow;
        // A saga for tenant "BETA" is included so the single expected row proves the listing
        // filters by the configured tenant.
        var repository = new SagaRepositoryOf(done, SagaBuildingTests.NewBuilder("BETA").Saga);
        Services.AddSingleton<ISagaRepository>(repository);
        // The page takes its tenant from these options, not from a parameter.
        Services.AddSingleton(Options.Create(new MessagingBlickConfiguration { TenantCode = "ACME" }));

        var page = Render<SagasPage>(parameters => parameters.Add(p => p.SagaName, "Billing"));

        page.WaitForAssertion(() => Assert.Single(page.FindAll("tbody tr.e-row")));
        Assert.Equal(("ACME", "Billing"), repository.Asked);
        Assert.Contains("1 of 2", page.Find("tbody tr.e-row").TextContent);
        // Selecting the row lists the saga's tasks by their method names and shows a card with its
        // instance ID.
        page.Find("tbody tr.e-row").Click();
        var details = page.Find(".one-saga-tasks").TextContent;
        Assert.Contains("RunBlockingTask", details);
        Assert.Contains("CreateNotificationForNewWorkflowInstance", details);
        Assert.Contains(done.InstanceID.ToString(), page.Find(".card").TextContent);

        // Changing SagaName on the same instance queries again with the new name and clears the
        // selected card.
        page.Render(parameters => parameters.Add(p => p.SagaName, "Payroll"));
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("tbody tr.e-row")));
        Assert.Equal(("ACME", "Payroll"), repository.Asked);
        Assert.Empty(page.FindAll(".card"));
    }

    [Fact]
    public async Task BlickBindsItsOptionsOffersItsPagesKeepsTheHostsServicesAndStartsWithoutALicenceKey()
    {
        var blick = new MessagingBlick();
        var services = new ServiceCollection();
        var host = new InMemoryJobHost();
        services.AddSingleton<IJobRegistrar>(host);
        // Only the tenant code is configured; no licence key is given.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["MessagingBlick:TenantCode"] = "ACME" }).Build());
        blick.ConfigureServices(services);
        var provider = services.BuildServiceProvider();

        Assert.Equal(("Messaging", "TELTATRO"), (blick.Name, blick.Group));
        Assert.Equal("ACME", provider.GetRequiredService<IOptions<MessagingBlickConfiguration>>().Value.TenantCode);
        Assert.Equal(["/messaging/jobs", "/messaging/sagas"], blick.GetNavItems().Single().Children.Select(item => item.Href));
        Assert.Equal(typeof(HangfireJobConfigurations), blick.GetWidgets().Single().Type);
        // The blick must keep an IJobRegistrar that the host registered before it.
        Assert.Same(host, provider.GetRequiredService<IJobRegistrar>());
        // Every hosted service must start without a licence key.
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(CancellationToken.None);
    }

    /// <summary>
    /// Holds the given sagas and answers only GetBySagaName; every other member throws, so any
    /// other call from the page fails the test.
    /// </summary>
    private sealed class SagaRepositoryOf(params Saga[] sagas) : ISagaRepository
    {
        /// <summary>
        /// The last tenant code and saga name passed to GetBySagaName.
        /// </summary>
        public (string, string) Asked { get; private set; }

        public Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName)
        {
            Asked = (tenantCode, sagaName);
            // Each matching saga is wrapped in a PersistableSaga with only Saga set.
            return Task.FromResult(sagas.Where(s => s.TenantCode == tenantCode && s.SagaName == sagaName).Select(s => new PersistableSaga { Saga = s }));
        }

        public Task<PersistableSaga> GetLastBySagaName(string tenantCode, string sagaName) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date) => throw new NotSupportedException();
    }
}
