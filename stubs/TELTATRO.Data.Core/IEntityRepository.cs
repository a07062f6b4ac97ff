// Stand-in for the maker's TELTATRO.Data.Core package (not served by any registry):
// the generic entity repository contract that the saga repositories extend. Nothing here calls its members, so it
// declares none.
namespace TELTATRO.Data.Core.Repositories;

public interface IEntityRepository<TEntity, TKey>
{
}
