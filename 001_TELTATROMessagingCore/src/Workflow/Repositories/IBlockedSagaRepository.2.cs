/*
 * Repository of blocked sagas keyed by Guid. It adds the list of watched outbox names and a query
 * for records updated after a date.
 */
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.Messaging.Core.Workflow.Repositories
{
    public interface IBlockedSagaRepository : IEntityRepository<BlockedSaga, Guid>, IEntityRepositoryLite<BlockedSaga, Guid>
    {
        string[] GetWatchedOutboxNames();
        Task<IEnumerable<BlockedSaga>> WithDateUpdatedAfter(DateTime date);
    }
}
