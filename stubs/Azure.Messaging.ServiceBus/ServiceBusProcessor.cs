// Stand-in for the Azure Service Bus client library (Azure.Messaging.ServiceBus): the message processor, which
// delivers from the in-process broker (InMemoryBroker.cs) to the handler, up to MaxConcurrentCalls at a time.
namespace Azure.Messaging.ServiceBus;

public class ServiceBusProcessor : IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);
    private static readonly TimeSpan MissingEntityRetryInterval = TimeSpan.FromSeconds(1);

    private readonly InMemoryBroker _broker;
    private readonly Func<Entity> _entity;
    private readonly string _entityPath;
    private readonly ServiceBusProcessorOptions _options;
    private CancellationTokenSource _stopping;
    private Task[] _workers;
    private bool _disposed;

    internal ServiceBusProcessor(InMemoryBroker broker, Func<Entity> entity, string entityPath, ServiceBusProcessorOptions options)
    {
        _broker = broker;
        _entity = entity;
        _entityPath = entityPath;
        _options = options ?? new ServiceBusProcessorOptions();
    }

    public event Func<ProcessMessageEventArgs, Task> ProcessMessageAsync;
    public event Func<ProcessErrorEventArgs, Task> ProcessErrorAsync;

    public Task StartProcessingAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ProcessMessageAsync == null || ProcessErrorAsync == null)
        {
            throw new InvalidOperationException("Both a message handler and an error handler are needed before processing starts.");
        }
        if (_workers != null)
        {
            throw new InvalidOperationException("The processor is already running.");
        }
        _stopping = new CancellationTokenSource();
        var token = _stopping.Token;
        // A MaxConcurrentCalls below one still starts one worker in this stub, whereas the library
        // rejects such a value when the option is set.
        _workers = Enumerable.Range(0, Math.Max(1, _options.MaxConcurrentCalls)).Select(_ => Task.Run(() => Work(token))).ToArray();
        return Task.CompletedTask;
    }

    /// <summary>Stops taking messages and waits for the handlers that run; stopping a stopped processor does nothing.</summary>
    public async Task StopProcessingAsync(CancellationToken cancellationToken = default)
    {
        var workers = Interlocked.Exchange(ref _workers, null);
        if (workers == null) return;
        _stopping.Cancel();
        await Task.WhenAll(workers);
    }

    public async ValueTask DisposeAsync()
    {
        await StopProcessingAsync();
        _disposed = true;
    }

    private async Task Work(CancellationToken stopping)
    {
        var peekLock = _options.ReceiveMode == ServiceBusReceiveMode.PeekLock;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                var entity = _entity();
                if (entity == null)
                {
                    await RaiseError(new ServiceBusException("The messaging entity could not be found.", ServiceBusFailureReason.MessagingEntityNotFound, _entityPath));
                    await Task.Delay(MissingEntityRetryInterval, stopping);
                    continue;
                }

                var delivery = entity.Receive(peekLock);
                if (delivery == null)
                {
                    await Task.Delay(PollInterval, stopping);
                    continue;
                }

                var args = new ProcessMessageEventArgs(entity, delivery, peekLock);
                try
                {
                    await ProcessMessageAsync(args);
                }
                catch (Exception exception)
                {
                    await RaiseError(exception);
                }
                // A message the handler left unsettled is given up at once, as if its lock had lapsed.
                if (peekLock && !args.Settled)
                {
                    // AutoCompleteMessages is ignored by this stub: a message the handler returns
                    // from without settling is abandoned even when that option is true, whereas
                    // the library then completes it and abandons it only when the handler throws.
                    entity.Abandon(delivery, null);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    /// <summary>What the error handler throws is the processor's to swallow.</summary>
    private async Task RaiseError(Exception exception)
    {
        try
        {
            await ProcessErrorAsync(new ProcessErrorEventArgs(exception, _entityPath, _broker.FullyQualifiedNamespace));
        }
        catch (Exception)
        {
        }
    }
}

public class ProcessMessageEventArgs : EventArgs
{
    private readonly Entity _entity;
    private readonly Entity.Stored _delivery;
    private readonly bool _peekLock;

    internal ProcessMessageEventArgs(Entity entity, Entity.Stored delivery, bool peekLock)
    {
        _entity = entity;
        _delivery = delivery;
        _peekLock = peekLock;
    }

    internal bool Settled { get; private set; }

    public ServiceBusReceivedMessage Message => _delivery.Message;

    /// <summary>
    /// The message argument is ignored in this stub, so whatever is passed, the message this args
    /// object delivered is the one settled, whereas the library settles the message it is given.
    /// </summary>
    public Task CompleteMessageAsync(ServiceBusReceivedMessage message, CancellationToken cancellationToken = default) =>
        Settle(() => _entity.Complete(_delivery));

    /// <summary>Gives the message back for another delivery, with the given properties changed.</summary>
    public Task AbandonMessageAsync(ServiceBusReceivedMessage message, IDictionary<string, object> propertiesToModify = null, CancellationToken cancellationToken = default) =>
        Settle(() => _entity.Abandon(_delivery, propertiesToModify));

    public Task DeadLetterMessageAsync(ServiceBusReceivedMessage message, string deadLetterReason, string deadLetterErrorDescription = null, CancellationToken cancellationToken = default) =>
        Settle(() => _entity.DeadLetter(_delivery, deadLetterReason, deadLetterErrorDescription));

    private Task Settle(Action settle)
    {
        if (!_peekLock)
        {
            throw new InvalidOperationException("A message received in ReceiveAndDelete mode is settled already.");
        }
        if (Settled)
        {
            throw new InvalidOperationException("The message has been settled already.");
        }
        Settled = true;
        settle();
        return Task.CompletedTask;
    }
}

public class ProcessErrorEventArgs : EventArgs
{
    internal ProcessErrorEventArgs(Exception exception, string entityPath, string fullyQualifiedNamespace)
    {
        Exception = exception;
        EntityPath = entityPath;
        FullyQualifiedNamespace = fullyQualifiedNamespace;
    }

    public Exception Exception { get; }
    public string EntityPath { get; }
    public string FullyQualifiedNamespace { get; }
}
