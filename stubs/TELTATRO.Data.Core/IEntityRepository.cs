// Stand-in for the maker's TELTATRO.Data.Core package (not served by any registry):
// the generic entity repository contract that the saga repositories extend.
namespace TELTATRO.Data.Core.Repositories;

public interface IEntityRepository<TEntity, TKey>
{
    Task<IEnumerable<TEntity>> GetAll();
    Task<TEntity> GetByID(TKey id);
    Task<TEntity> GetByFriendlyID(string friendlyID, bool shouldTrimBeforeComparing = true);
    Task<IEnumerable<TEntity>> GetBy(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false);
    Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, string comparisonOperator = "AND");
    Task<IEnumerable<TEntity>> GetBy(Tuple<string, object>[] fieldNamesAndValues, DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName, string comparisonOperator = "AND");
    Task<IEnumerable<TEntity>> GetBy(DateTime filterFromDateUTC, DateTime filterToDateUTC, string dateFilterFieldName);
    Task<IEnumerable<IDictionary<string, object>>> GetAllAsDictionary();
    Task<Dictionary<string, object>> GetByFriendlyIDAsDictionary(string friendlyID, bool shouldTrimBeforeComparing = true);
    Task<IEnumerable<IDictionary<string, object>>> GetByAsDictionary(string fieldName, object fieldValue, bool shouldTrimBeforeComparing = false);
    Task Save(TEntity entity, bool isDebugMode = false);
    Task Upsert(TEntity entity, bool isDebugMode = false);
    Task Create(TEntity entity);
    Task Update(TEntity entity);
    Task UpsertMatchedOnFriendlyID(TEntity entity);
    Task Delete(TKey id);
    Task DeleteBy(string fieldName, object fieldValue);
    Task DeleteBy(string fieldName1, object fieldValue1, string fieldName2, object fieldValue2);
}
