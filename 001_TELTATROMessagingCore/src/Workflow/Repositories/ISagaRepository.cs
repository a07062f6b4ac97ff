using TELTATRO.Data.Core.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace TELTATRO.Messaging.Core.Workflow.Repositories;

/// <summary>
///    The saga table's persistence contract. Wraps the shared <see cref="PersistableSaga" /> table - the
///    workflow engine's own pre-domain/NHibernate representation (outside TELTATRO domain rules; an error-bearing write
///    stages change tracking that would otherwise re-attempt the bad value at every later flush). A persisted-row
///    read model, NOT the domain: shared and generic front office - the workflow engine is the owning context and the
///    sole instantiator, while the reconciliation process surfaces this CRUD here, and any other holder (auditing,
///    recoverability) reads its own shared table directly (no service reach-around). No
///    <see cref="TELTATRO.Data.Core.Repositories.IUnitOfWork" /> override lands (CommitOn is the generic
///    BaseRepository.CommitOn override point, and IUnitOfWork is a contract that implements, not extends, ICommitOn);
///    the saga's write transaction uses the unitOfWork's commitLater.
/// </summary>
public interface ISagaRepository
   : IEntityRepository<PersistableSaga, Guid>
{
   /// <summary>
   /// Every name lookup also takes a tenant code, so the same saga name is looked up separately for
   /// each tenant.
   /// </summary>
   Task<IEnumerable<PersistableSaga>> GetBySagaName(string tenantCode, string sagaName);
   Task<PersistableSaga> GetLastBySagaName(string tenantCode, string sagaName);
   /// <summary>
   /// maxRecords caps the count; for example, 10 returns at most the ten most recent sagas of that
   /// name.
   /// </summary>
   Task<IEnumerable<PersistableSaga>> GetRecentBySagaName(string tenantCode, string sagaName, int maxRecords);
   /// <summary>
   /// For the Reconciliation Process.
   /// </summary>
   Task<IEnumerable<PersistableSaga>> WithDateUpdatedAfter(DateTime date);
   /// <summary>
   /// Pairs with WithDateUpdatedAfter; between them they split rows at one date.
   /// </summary>
   Task<IEnumerable<PersistableSaga>> WithDateUpdatedBefore(DateTime date);
}
