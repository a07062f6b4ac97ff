/*
 * Settings- and file-backed implementations of the tenant catalog, the recurring-job store and the
 * saga repository. Every file is read and written with ShellJson's settings, so enums appear as
 * names, and each path resolves against the content root. Each read loads and parses the whole
 * file again; nothing is cached between calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TELTATRO.Common.Tenancy;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;

namespace TELTATRO.Messaging.Shell.Hosting;

/// <summary>The JSON settings every shell file is read and written with.</summary>
internal static class ShellJson
{
    internal static readonly JsonSerializerSettings Settings = new() { Formatting = Formatting.Indented, Converters = { new StringEnumConverter() } };

    /// <summary>
    /// A missing setting throws when the class asking for it is built, naming the key. A relative
    /// value resolves under the content root, for example jobs.json becomes root/jobs.json, while
    /// an absolute value is used as it is.
    /// </summary>
    internal static string PathOf(IConfiguration configuration, IHostEnvironment environment, string key) =>
        Path.Combine(environment.ContentRootPath, configuration[key] ?? throw new InvalidOperationException($"The setting {key} is missing."));
}

/// <summary>The tenants named in the settings section Shell:Tenants (code: name).</summary>
internal sealed class SettingsTenantCatalog(IConfiguration configuration) : ITenantCatalog
{
    /// <summary>
    /// The section is read once, when the catalog is built: keys are tenant codes and values their
    /// names.
    /// </summary>
    public IReadOnlyDictionary<string, string> AllTenants { get; } =
        configuration.GetSection("Shell:Tenants").GetChildren().ToDictionary(tenant => tenant.Key, tenant => tenant.Value);
}

/// <summary>The recurring-job catalog kept in the JSON file that Shell:CatalogFile names.</summary>
internal sealed class JsonFileJobCatalog(IConfiguration configuration, IHostEnvironment environment)
    : IHangfireRecurringJobConfigurationLoader, IHangfireRecurringJobConfigurationWriter
{
    private readonly string _path = ShellJson.PathOf(configuration, environment, "Shell:CatalogFile");
    /// <summary>
    /// Serialises Save calls on this instance, so two saves cannot read the same file and overwrite
    /// each other's change. Load does not take the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<HangfireRecurringJobCatalog> Load() =>
        JsonConvert.DeserializeObject<HangfireRecurringJobCatalog>(await File.ReadAllTextAsync(_path), ShellJson.Settings);

    /// <summary>Replaces the job with the same ID in the file.</summary>
    public async Task Save(HangfireRecurringJobConfiguration hangfireRecurringJob)
    {
        await _gate.WaitAsync();
        try
        {
            // The read happens inside the gate, so the replacement applies to the latest saved
            // catalog.
            var catalog = await Load();
            // Select only swaps entries with a matching ID and never appends, so an ID not in the
            // file changes nothing.
            catalog.HangfireRecurringJobs = catalog.HangfireRecurringJobs
                .Select(job => job.ID == hangfireRecurringJob.ID ? hangfireRecurringJob : job).ToList();
            await File.WriteAllTextAsync(_path, JsonConvert.SerializeObject(catalog, ShellJson.Settings));
        }
        finally
        {
            // Released in finally, so a failed read or write does not leave the gate held and
            // block every later save.
            _gate.Release();
        }
    }
}

/// <summary>
/// The sagas kept in the JSON file that Shell:SagasFile names: a production shell's saga table, read only here.
/// </summary>
internal sealed class JsonFileSagaRepository(IConfiguration configuration, IHostEnvironment environment) : ISagaRepository
{
    private readonly string _path = ShellJson.PathOf(configuration, environment, "Shell:SagasFile");

    private async Task<IEnumerable<PersistableSaga>> All() =>
        JsonConvert.DeserializeObject<List<PersistableSaga>>(await File.ReadAllTextAsync(_path), ShellJson.Settings);

    /// <summary>
    /// Each query reads and parses the full file, filters in memory, and materialises the result
    /// with ToList.
    /// </summary>
    private async Task<IEnumerable<PersistableSaga>> Where(Func<PersistableSaga, bool> predicate) => (await All()).Where(predicate).ToList();

    private static bool Named(PersistableSaga row, string tenantCode, string sagaName) =>
        row.Saga.TenantCode == tenantCode && row.Saga.SagaName == sagaName;

    public Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName) => Where(row => Named(row, tenantCode, sagaName));
    /// <summary>
    /// MaxBy over no matching rows returns null.
    /// </summary>
    public async Task<PersistableSaga> GetLastBySagaName(string tenantCode, string sagaName) =>
        (await GetBySagaName(tenantCode, sagaName)).MaxBy(row => row.Saga.DateCreated);
    /// <summary>
    /// Newest first by the saga's own creation date; for example, maxRecords 2 over rows created on
    /// days 1, 3 and 2 gives day 3, then day 2.
    /// </summary>
    public async Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords) =>
        (await GetBySagaName(tenantCode, sagaName)).OrderByDescending(row => row.Saga.DateCreated).Take(maxRecords).ToList();
    /// <summary>
    /// Both date filters are strict, so a row updated exactly at date appears in neither result.
    /// </summary>
    public Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date) => Where(row => row.DateUpdated > date);
    public Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date) => Where(row => row.DateUpdated < date);
}
