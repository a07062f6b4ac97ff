using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TELTATRO.Data.Core.Repositories;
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
        var done = SagaBuildingTests.NewBuilder("ACME").AddETLTask(ETLTaskParameters.Create("Load", null, "Store"), null, null)
            .AddUserNotifyProgressTask(UserNotificationTaskParameters.Create(100)).Saga;
        done.Tasks[0].WorkflowTask.Status = WorkflowTaskStatus.Success;
        done.Tasks[0].WorkflowTask.DateCompleted = DateTime.UtcNow;
        var repository = new SagaRepositoryOf(done, SagaBuildingTests.NewBuilder("BETA").Saga);
        Services.AddSingleton<ISagaRepository>(repository);
        Services.AddSingleton(Options.Create(new MessagingBlickConfiguration { TenantCode = "ACME" }));

        var page = Render<SagasPage>(parameters => parameters.Add(p => p.SagaName, "Billing"));

        page.WaitForAssertion(() => Assert.Single(page.FindAll("tbody tr.e-row")));
        Assert.Equal(("ACME", "Billing"), repository.Asked);
        Assert.Contains("1 of 2", page.Find("tbody tr.e-row").TextContent);
        page.Find("tbody tr.e-row").Click();
        var details = page.Find(".one-saga-tasks").TextContent;
        Assert.Contains("RunBlockingTask", details);
        Assert.Contains("CreateNotificationForNewWorkflowInstance", details);
        Assert.Contains(done.InstanceID.ToString(), page.Find(".card").TextContent);
    }

    [Fact]
    public async Task BlickBindsItsOptionsOffersItsPagesAndStartsWithoutALicenceKey()
    {
        var blick = new MessagingBlick();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["MessagingBlick:TenantCode"] = "ACME" }).Build());
        blick.ConfigureServices(services);
        var provider = services.BuildServiceProvider();

        Assert.Equal(("Messaging", "TELTATRO"), (blick.Name, blick.Group));
        Assert.Equal("ACME", provider.GetRequiredService<IOptions<MessagingBlickConfiguration>>().Value.TenantCode);
        Assert.Equal(["/messaging/jobs", "/messaging/sagas"], blick.GetNavItems().Single().Children.Select(item => item.Href));
        Assert.Equal(typeof(HangfireJobConfigurations), blick.GetWidgets().Single().Type);
        Assert.NotNull(provider.GetRequiredService<IJobRegistrar>());
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(CancellationToken.None);
    }

    private sealed class SagaRepositoryOf(params Saga[] sagas) : ISagaRepository
    {
        public (string, string) Asked { get; private set; }

        public Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName)
        {
            Asked = (tenantCode, sagaName);
            return Task.FromResult(sagas.Where(s => s.TenantCode == tenantCode && s.SagaName == sagaName).Select(s => new PersistableSaga { Saga = s }));
        }

        public Task<PersistableSaga> GetLastBySagaName(string tenantCode, string sagaName) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetAll() => throw new NotSupportedException();
        public Task<PersistableSaga> GetByID(Guid id) => throw new NotSupportedException();
        public Task<PersistableSaga> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false) => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND") => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime from, DateTime to, string dateFilterFieldName, string comparisonOperator = "AND") => throw new NotSupportedException();
        public Task<IEnumerable<PersistableSaga>> GetBy(DateTime from, DateTime to, string dateFilterFieldName) => throw new NotSupportedException();
        public Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary() => throw new NotSupportedException();
        public Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true) => throw new NotSupportedException();
        public Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false) => throw new NotSupportedException();
        public Task Save(PersistableSaga entity, bool isDebugMode = false) => throw new NotSupportedException();
        public Task Upsert(PersistableSaga entity, bool isDebugMode = false) => throw new NotSupportedException();
        public Task Create(PersistableSaga entity) => throw new NotSupportedException();
        public Task Update(PersistableSaga entity) => throw new NotSupportedException();
        public Task UpsertMatchedOnFriendlyID(PersistableSaga entity) => throw new NotSupportedException();
        public Task Delete(Guid id) => throw new NotSupportedException();
        public Task DeleteBy(string fieldName, object fieldValue) => throw new NotSupportedException();
        public Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2) => throw new NotSupportedException();
    }
}
