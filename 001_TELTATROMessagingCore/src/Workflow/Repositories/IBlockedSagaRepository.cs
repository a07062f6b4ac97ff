using TELTATRO.Data.Core.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace TELTATRO.Messaging.Core.Workflow.Repositories;

/// <summary>
///    The blocked-saga queue: the live-block work the in-flight reconciliation sweep scans. Wraps the shared
///    <see cref="BlockedSaga" /> table - a created-at-only write log. The row's DateCreated IS its block-start stamp
///    (the staleness clock), so this repository keeps the <see cref="IBlockedSagaRepository.WithDateUpdatedAfter" /> /
///    UpdatedDate SELECT predicate verbatim - <see cref="TELTATRO.Data.Core.EntityCore.DateUpdated" /> resolves against
///    DateCreated, so the predicate and the staleness semantics are both unchanged. Generic front office: the
///    reconciliation process surfaces this CRUD here, and any other holder (auditing, recoverability) reads its own
///    shared table directly (no service reach-around). No <see cref="TELTATRO.Data.Core.Repositories.IUnitOfWork" />
///    override lands - CommitOn is the generic BaseRepository.CommitOn override point; the blocked-saga write
///    transaction uses commitLater.
/// </summary>
public interface IBlockedSagaRepository
   : IEntityRepository<BlockedSaga, Guid>
{
   /// <summary>
   /// Returns names, not rows; an empty array means no outbox is watched.
   /// </summary>
   string[] GetWatchedOutboxNames();
   /// <summary>
   /// Rows are only ever created, so this selects blocks that started after the given date; older
   /// live blocks fall outside it.
   /// </summary>
   Task<IEnumerable<BlockedSaga>> WithDateUpdatedAfter(DateTime date);
}
