/*
 * Defines a retry policy, named by its provider, that runs async actions.
 */
namespace TELTATRO.Messaging.Core.ServiceBus;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IMessageBusRetryPolicy
{
    string ProviderName { get; }
    Task ExecuteAsync(Func<Task> action);

    /// <summary>
    /// Captures the token in a closure and delegates to the tokenless overload.
    /// </summary>
    public Task ExecuteAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        return ExecuteAsync(() => action(cancellationToken));
    }
}
