/*
 * A disposable timer whose asynchronous wait completes at each tick and accepts optional
 * cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Threading;

public interface IPeriodicTimer
   : IDisposable
{
   ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default);
}
