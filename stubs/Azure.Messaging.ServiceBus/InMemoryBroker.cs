// Stand-in for the Azure Service Bus service behind the client library (Azure.Messaging.ServiceBus), which cannot be
// reached from here: one in-process broker per connection string Endpoint, holding queues, topics with their
// subscriptions, and each entity's dead-letter queue ("<entity>/$DeadLetterQueue").
using System.Collections.Concurrent;

namespace Azure.Messaging.ServiceBus;

internal sealed class InMemoryBroker
{
    private const string DeadLetterSuffix = "/$deadletterqueue";
    private static readonly ConcurrentDictionary<string, InMemoryBroker> Brokers = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, Entity> _queues = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entity>> _topics = new(StringComparer.OrdinalIgnoreCase);

    internal string FullyQualifiedNamespace { get; }

    private InMemoryBroker(string fullyQualifiedNamespace) => FullyQualifiedNamespace = fullyQualifiedNamespace;

    /// <summary>The broker that every client built from a connection string with this Endpoint shares.</summary>
    internal static InMemoryBroker For(string connectionString)
    {
        var endpoint = connectionString?.Split(';')
            .Select(part => part.Trim())
            .FirstOrDefault(part => part.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase))?["Endpoint=".Length..];
        if (string.IsNullOrWhiteSpace(endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            throw new FormatException("The connection string has no valid Endpoint.");
        }
        return Brokers.GetOrAdd(uri.Host, host => new InMemoryBroker(host));
    }

    /// <summary>A topic copies each message to every subscription it has; anything else is a queue, made on first use.</summary>
    internal void Send(string entityName, IEnumerable<ServiceBusMessage> messages)
    {
        var targets = _topics.TryGetValue(entityName, out var subscriptions) ? subscriptions.Values.ToList() : new List<Entity> { Queue(entityName) };
        foreach (var message in messages)
        {
            foreach (var target in targets)
            {
                target.Add(message);
            }
        }
    }

    internal Entity Queue(string name) => name.EndsWith(DeadLetterSuffix, StringComparison.OrdinalIgnoreCase)
        ? Queue(name[..^DeadLetterSuffix.Length]).DeadLetters
        : _queues.GetOrAdd(name, n => new Entity(n));

    /// <summary>The subscription, or null when it does not exist.</summary>
    internal Entity Subscription(string topic, string subscription) =>
        _topics.TryGetValue(topic, out var subscriptions) && subscriptions.TryGetValue(subscription, out var entity) ? entity : null;

    internal void CreateSubscription(string topic, string subscription) =>
        _topics.GetOrAdd(topic, _ => new ConcurrentDictionary<string, Entity>(StringComparer.OrdinalIgnoreCase))
            .TryAdd(subscription, new Entity($"{topic}/Subscriptions/{subscription}"));

    internal void DeleteSubscription(string topic, string subscription)
    {
        if (_topics.TryGetValue(topic, out var subscriptions))
        {
            subscriptions.TryRemove(subscription, out _);
        }
    }
}

/// <summary>A queue or a subscription: messages in sequence order, each visible from its scheduled time until locked or removed.</summary>
internal sealed class Entity
{
    internal const int MaxDeliveryCount = 10;

    private readonly object _gate = new();
    private readonly List<Stored> _messages = new();
    private readonly Entity _deadLetters;
    private long _lastSequenceNumber;

    internal string Path { get; }
    internal Entity DeadLetters => _deadLetters ?? throw new InvalidOperationException("A dead-letter queue has no dead-letter queue.");

    internal Entity(string path, bool isDeadLetterQueue = false)
    {
        Path = path;
        _deadLetters = isDeadLetterQueue ? null : new Entity(path + "/$DeadLetterQueue", true);
    }

    internal sealed class Stored
    {
        internal ServiceBusReceivedMessage Message;
        internal DateTimeOffset VisibleFrom;
        internal bool Locked;
    }

    internal void Add(ServiceBusMessage message, int deliveryCount = 0, IDictionary<string, object> properties = null)
    {
        lock (_gate)
        {
            _messages.Add(new Stored
            {
                Message = new ServiceBusReceivedMessage(message.Body, ++_lastSequenceNumber, deliveryCount, message.MessageId,
                    new Dictionary<string, object>(properties ?? message.ApplicationProperties)),
                VisibleFrom = message.ScheduledEnqueueTime,
            });
        }
    }

    /// <summary>Takes the first visible unlocked message: locks it (peek-lock) or removes it (receive-and-delete).</summary>
    internal Stored Receive(bool peekLock)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var next = _messages.FirstOrDefault(m => !m.Locked && m.VisibleFrom <= now);
            if (next == null) return null;
            next.Message.DeliveryCount++;
            if (peekLock) next.Locked = true;
            else _messages.Remove(next);
            return next;
        }
    }

    internal void Complete(Stored stored)
    {
        lock (_gate) _messages.Remove(stored);
    }

    /// <summary>Unlocks the message for another delivery, or dead-letters it once it has used up its deliveries.</summary>
    internal void Abandon(Stored stored, IDictionary<string, object> propertiesToModify)
    {
        lock (_gate)
        {
            foreach (var property in propertiesToModify ?? new Dictionary<string, object>())
            {
                stored.Message.ApplicationProperties[property.Key] = property.Value;
            }
            if (stored.Message.DeliveryCount >= MaxDeliveryCount)
            {
                DeadLetter(stored, "MaxDeliveryCountExceeded", $"Delivered {stored.Message.DeliveryCount} times.");
            }
            else
            {
                stored.Locked = false;
            }
        }
    }

    internal void DeadLetter(Stored stored, string reason, string description)
    {
        Complete(stored);
        var properties = new Dictionary<string, object>(stored.Message.ApplicationProperties)
        {
            ["DeadLetterReason"] = reason,
            ["DeadLetterErrorDescription"] = description,
        };
        DeadLetters.Add(new ServiceBusMessage(stored.Message.Body) { MessageId = stored.Message.MessageId }, stored.Message.DeliveryCount, properties);
    }

    /// <summary>The messages after the given sequence number, without locking or removing them.</summary>
    internal IReadOnlyList<ServiceBusReceivedMessage> Peek(long afterSequenceNumber, int maxMessages)
    {
        lock (_gate)
        {
            return _messages.Select(m => m.Message).Where(m => m.SequenceNumber > afterSequenceNumber).Take(maxMessages).ToList();
        }
    }
}
