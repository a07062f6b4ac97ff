/*
 * Produces IPeriodicTimer instances backed by the framework PeriodicTimer. Each call creates a new
 * internal wrapper, and the wrapper forwards waiting and disposal to the timer it owns.
 */
using System;
using System.Threading;

namespace TELTATRO.Messaging.Core.Threading
{
    public class PeriodicTimerFactory : IPeriodicTimerFactory
    {
        public IPeriodicTimer CreateTimer(TimeSpan period)
        {
            return new PeriodicTimerWrapper(period);
        }
    }

    internal class PeriodicTimerWrapper : IPeriodicTimer
    {
        public PeriodicTimer Timer { get;}

        public PeriodicTimerWrapper(TimeSpan period)
        {
            Timer = new PeriodicTimer(period);
        }

        public void Dispose()
        {
            Timer?.Dispose();
        }

        /// <summary>
        /// The result becomes false once the underlying timer has been disposed, as PeriodicTimer
        /// does.
        /// </summary>
        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            return await Timer.WaitForNextTickAsync(cancellationToken);
        }
    }
}
