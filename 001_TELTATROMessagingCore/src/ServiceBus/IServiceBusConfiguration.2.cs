/*
 * Read-only service bus settings: the connection string, peek-and-lock mode, a debug flag, the
 * limit on concurrent calls, and how long message locks are renewed automatically.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IServiceBusConfiguration
    {
        string ConnectionString { get; }

        [Obsolete("Avoid setting to TRUE - users should be alerted to failures and they can decide whether or not to requeue some workflow or task.  Marked as obsolete for an indefinite amount of time, just in case.")]
        bool UsePeekAndLock { get; }
        bool DebugMode { get; }
        int MaxConcurrentCalls { get; }
        TimeSpan MaxAutoRenewDuration { get; }
    }
}
