/*
 * Repository of persisted sagas keyed by Guid. It offers lookups by tenant code and saga name,
 * returning all matches, the last one or a capped recent set. It also queries for records updated
 * after or before a date.
 */
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.Messaging.Core.Workflow.Repositories
{
    public interface ISagaRepository : IEntityRepository<PersistableSaga, Guid>, IEntityRepositoryLite<PersistableSaga, Guid>
    {
        Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName);
        Task<PersistableSaga> GetLastBySagaName(string tenantCode, string sagaName);
        Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords);
        Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date);
        Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date);
    }
}
