using System.Threading.Tasks;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration
{
    /// <summary>
    /// Reads the catalog of recurring jobs from wherever the host keeps it.
    /// </summary>
    public interface IHangfireRecurringJobConfigurationLoader
    {
        Task<HangfireRecurringJobCatalog> Load();
    }
}
