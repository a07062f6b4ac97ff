// Stand-in for the maker's TELTATRO.Common package (not served by any registry): the catalog of tenants a host serves.
namespace TELTATRO.Common.Tenancy;

public interface ITenantCatalog
{
    /// <summary>Every tenant, by tenant code (the value is the tenant's name).</summary>
    IReadOnlyDictionary<string, string> AllTenants { get; }
}
