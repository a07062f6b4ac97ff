using System.Threading.Tasks;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.Configuration
{
    /// <summary>
    /// Stores one recurring job's configuration, replacing the stored job with the same ID.
    /// </summary>
    public interface IHangfireRecurringJobConfigurationWriter
    {
        Task Save(HangfireRecurringJobConfiguration hangfireRecurringJob);
    }
}
