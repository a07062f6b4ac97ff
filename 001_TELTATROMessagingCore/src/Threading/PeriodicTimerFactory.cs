namespace TELTATRO.Messaging.Core.Threading
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class PeriodicTimerFactory : IPeriodicTimerFactory
    {
        public IPeriodicTimer CreateTimer(TimeSpan period)
        {
            return new PeriodicTimerWrapper(period);
        }
    }

    internal class PeriodicTimerWrapper : IPeriodicTimer
    {
        public PeriodicTimer Timer { get; }

        public PeriodicTimerWrapper(TimeSpan period)
        {
            Timer = new PeriodicTimer(period);
        }

        public void Dispose()
        {
            Timer?.Dispose();
        }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            return await Timer.WaitForNextTickAsync(cancellationToken);
        }
    }
}
