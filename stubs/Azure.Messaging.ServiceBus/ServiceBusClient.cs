// Stand-in for the Azure Service Bus client library (Azure.Messaging.ServiceBus): the client types and members that
// the 002 transport calls, working against the in-process broker in InMemoryBroker.cs instead of the cloud service.
namespace Azure.Messaging.ServiceBus;

public class ServiceBusClient : IAsyncDisposable
{
    private readonly InMemoryBroker _broker;

    public ServiceBusClient(string connectionString) => _broker = InMemoryBroker.For(connectionString);

    public ServiceBusSender CreateSender(string queueOrTopicName) => new(_broker, queueOrTopicName);

    public ServiceBusReceiver CreateReceiver(string queueName) => new(_broker.Queue(queueName));

    public ServiceBusProcessor CreateProcessor(string queueName, ServiceBusProcessorOptions options) =>
        new(_broker, () => _broker.Queue(queueName), queueName, options);

    public ServiceBusProcessor CreateProcessor(string topicName, string subscriptionName, ServiceBusProcessorOptions options) =>
        new(_broker, () => _broker.Subscription(topicName, subscriptionName), $"{topicName}/Subscriptions/{subscriptionName}", options);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public class ServiceBusMessage
{
    public ServiceBusMessage(ReadOnlyMemory<byte> body) => Body = body.ToArray();

    internal byte[] Body { get; }
    public string MessageId { get; set; }

    /// <summary>The message stays invisible to receivers until this time; the default means at once.</summary>
    public DateTimeOffset ScheduledEnqueueTime { get; set; }

    public IDictionary<string, object> ApplicationProperties { get; } = new Dictionary<string, object>();
}

public class ServiceBusReceivedMessage
{
    internal ServiceBusReceivedMessage(byte[] body, long sequenceNumber, int deliveryCount, string messageId, IDictionary<string, object> applicationProperties)
    {
        Body = body;
        SequenceNumber = sequenceNumber;
        DeliveryCount = deliveryCount;
        MessageId = messageId;
        ApplicationProperties = applicationProperties;
    }

    public byte[] Body { get; }
    public long SequenceNumber { get; }

    /// <summary>1 on the first delivery, one more for each delivery after an abandon.</summary>
    public int DeliveryCount { get; internal set; }

    public string Subject { get; }
    public string CorrelationId { get; }
    internal string MessageId { get; }
    internal IDictionary<string, object> ApplicationProperties { get; }
}

public class ServiceBusSender
{
    private readonly InMemoryBroker _broker;
    private readonly string _entityName;
    private bool _closed;

    internal ServiceBusSender(InMemoryBroker broker, string entityName)
    {
        _broker = broker;
        _entityName = entityName;
    }

    public Task SendMessageAsync(ServiceBusMessage message, CancellationToken cancellationToken = default) =>
        SendMessagesAsync(new[] { message }, cancellationToken);

    /// <summary>The whole batch is sent in one call.</summary>
    public Task SendMessagesAsync(IEnumerable<ServiceBusMessage> messages, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_closed, this);
        _broker.Send(_entityName, messages.ToList());
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        _closed = true;
        return Task.CompletedTask;
    }
}

/// <summary>Peeks messages in sequence order, each call going on after the last message this receiver peeked.</summary>
public class ServiceBusReceiver
{
    private readonly Entity _entity;
    private long _lastPeekedSequenceNumber;

    internal ServiceBusReceiver(Entity entity) => _entity = entity;

    /// <summary>Null when no message is left to peek.</summary>
    public async Task<ServiceBusReceivedMessage> PeekMessageAsync(CancellationToken cancellationToken = default) =>
        (await PeekMessagesAsync(1, cancellationToken)).FirstOrDefault();

    public Task<IReadOnlyList<ServiceBusReceivedMessage>> PeekMessagesAsync(int maxMessages, CancellationToken cancellationToken = default)
    {
        var messages = _entity.Peek(_lastPeekedSequenceNumber, maxMessages);
        if (messages.Count > 0)
        {
            _lastPeekedSequenceNumber = messages[^1].SequenceNumber;
        }
        return Task.FromResult(messages);
    }

    public Task CloseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public enum ServiceBusReceiveMode
{
    PeekLock,
    ReceiveAndDelete,
}

public class ServiceBusProcessorOptions
{
    public ServiceBusReceiveMode ReceiveMode { get; set; }
    public int MaxConcurrentCalls { get; set; } = 1;
    public bool AutoCompleteMessages { get; set; } = true;

    /// <summary>Locks never lapse in the stand-in, so this is kept but not used.</summary>
    public TimeSpan MaxAutoLockRenewalDuration { get; set; }
}

public enum ServiceBusFailureReason
{
    MessagingEntityNotFound,
    ServiceBusy,
}

public class ServiceBusException : Exception
{
    public ServiceBusException(string message, ServiceBusFailureReason reason, string entityPath = null, Exception innerException = null)
        : base(entityPath == null ? message : $"{message} ({entityPath})", innerException) => Reason = reason;

    public ServiceBusFailureReason Reason { get; }

    /// <summary>Only a busy service is worth trying again.</summary>
    public bool IsTransient => Reason == ServiceBusFailureReason.ServiceBusy;
}
