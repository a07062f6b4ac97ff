/*
 * Provides inert fallbacks for saga persistence and Hangfire job registration. The saga repository
 * answers every query with an empty sequence or null, so screens that read sagas show nothing.
 * Every save, upsert, create, update or delete throws NotSupportedException with a message saying
 * no saga data store is configured. The job registrar accepts every register and unregister call
 * and does nothing, so no recurring job is ever scheduled.
 */
using System.Linq.Expressions;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration;
using TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState;
namespace TELTATRO.Messaging.UI.Components.Fallbacks;
internal sealed class NotConfiguredSagaRepository : ISagaRepository
{
    /// <summary>
    /// This one message is used by every write and delete method below.
    /// </summary>
    private const string Reason = "No saga data store is configured in this shell — saga persistence is disabled. A production shell registers a real SagaRepository.";
    /// <summary>
    /// Each access creates an already-completed task, so awaiting it finishes at once and no caller
    /// shares a task instance.
    /// </summary>
    private static Task<IEnumerable<PersistableSaga>> Empty =>
        Task.FromResult(Enumerable.Empty<PersistableSaga>());
    /// <summary>
    /// Single-item lookups complete with null, so callers must treat a missing saga as the normal
    /// result.
    /// </summary>
    private static Task<PersistableSaga?> Null => Task.FromResult<PersistableSaga?>(null);

    /// <summary>
    /// All arguments are ignored. Any tenant, saga name or record count gives the same empty
    /// result.
    /// </summary>
    public Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName) => Empty;
    public Task<PersistableSaga?> GetLastBySagaName(string tenantCode, string sagaName) => Null;
    public Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords) => Empty;
    public Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date) => Empty;
    public Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date) => Empty;
    public Task<IEnumerable<PersistableSaga>> GetAll() => Empty;
    public Task<PersistableSaga?> GetByID(Guid id) => Null;
    /// <summary>
    /// The trimming flag is ignored because there is nothing to compare against.
    /// </summary>
    public Task<PersistableSaga?> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true) => Null;
    public Task<IEnumerable<PersistableSaga>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false) => Empty;
    /// <summary>
    /// The comparison operator is ignored, whether it is AND or any other string.
    /// </summary>
    public Task<IEnumerable<PersistableSaga>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND") => Empty;
    public Task<IEnumerable<PersistableSaga>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName, string comparisonOperator = "AND") => Empty;
    public Task<IEnumerable<PersistableSaga>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName) => Empty;
    /// <summary>
    /// The dictionary-shaped queries follow the same pattern: an empty sequence for lists and null
    /// for a single friendly-ID lookup.
    /// </summary>
    public Task<IEnumerable<IDictionary<string, object?>>> GetAllAsDictionary() => Task.FromResult(Enumerable.Empty<IDictionary<string, object?>>());
    public Task<Dictionary<string, object>?> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true) => Task.FromResult<Dictionary<string, object>?>(null);
    public Task<IEnumerable<IDictionary<string, object?>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false) => Task.FromResult(Enumerable.Empty<IDictionary<string, object?>>());

    /// <summary>
    /// These methods are not async, so the exception is thrown at the call itself before any Task
    /// exists. It therefore surfaces even if the caller never awaits.
    /// </summary>
    public Task Save(PersistableSaga entity, bool isDebugMode = false) => throw new NotSupportedException(Reason);
    public Task Upsert(PersistableSaga entity, bool isDebugMode = false) => throw new NotSupportedException(Reason);
    public Task Create(PersistableSaga entity) => throw new NotSupportedException(Reason);
    public Task Update(PersistableSaga entity) => throw new NotSupportedException(Reason);
    public Task UpsertMatchedOnFriendlyID(PersistableSaga entity) => throw new NotSupportedException(Reason);
    /// <summary>
    /// Deletes throw as well, including the two-field DeleteBy overload.
    /// </summary>
    public Task Delete(Guid id) => throw new NotSupportedException(Reason);
    public Task DeleteBy(string fieldName, object fieldValue) => throw new NotSupportedException(Reason);
    public Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2) => throw new NotSupportedException(Reason);
}
/// <summary>
/// Every method has an empty body, so registering or removing jobs succeeds silently and Hangfire
/// is never touched.
/// </summary>
internal sealed class NotConfiguredJobRegistrar : IJobRegistrar
{
    public void RegisterConfigurableJobs(HangfireRecurringJobCatalog hangfireRecurringJobCatalog){}
    /// <summary>
    /// The WaitingAckJobBase constraint is still checked at compile time, even though the call does
    /// nothing.
    /// </summary>
    public void RegisterJobForAllTenants<THangfireJob>(string jobID, string jobName, string cronExpression, bool requireSecondaryDataStore = false) where THangfireJob : WaitingAckJobBase { }
    public void RegisterJobForAllTenants<THangfireJob>(string jobID, string jobName, string[] cronExpressions, bool requireSecondaryDataStore = false) where THangfireJob : WaitingAckJobBase { }
    public void RegisterCleanStatusReportsJob(int cleanupStatusReportsAfterDaysCount, string cronExpression){}
    /// <summary>
    /// Unregistering never fails, even for a job that was never registered.
    /// </summary>
    public void UnRegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob){}
    public void RegisterConfigurableJob(HangfireRecurringJobConfiguration hangfireRecurringJob){}
}
