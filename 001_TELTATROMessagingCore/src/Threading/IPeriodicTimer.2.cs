/*
 * Disposable periodic timer whose tick can be awaited and cancelled, shaped like
 * PeriodicTimer.WaitForNextTickAsync.
 */
namespace TELTATRO.Messaging.Core.Threading
{
    public interface IPeriodicTimer : IDisposable
    {
        ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = new CancellationToken());
    }
}
