// Stand-in for the Azure Service Bus client library (Azure.Messaging.ServiceBus.Administration): the subscription
// management that the 002 topic subscriber calls, on the in-process broker (InMemoryBroker.cs).
namespace Azure.Messaging.ServiceBus.Administration;

public class ServiceBusAdministrationClient
{
    private readonly InMemoryBroker _broker;

    public ServiceBusAdministrationClient(string connectionString) => _broker = InMemoryBroker.For(connectionString);

    public Task<bool> SubscriptionExistsAsync(string topicName, string subscriptionName, CancellationToken cancellationToken = default) =>
        Task.FromResult(_broker.Subscription(topicName, subscriptionName) != null);

    /// <summary>Makes the topic too when it is new. AutoDeleteOnIdle and DefaultMessageTimeToLive are not enforced.</summary>
    public Task CreateSubscriptionAsync(CreateSubscriptionOptions options, CancellationToken cancellationToken = default)
    {
        _broker.CreateSubscription(options.TopicName, options.SubscriptionName);
        return Task.CompletedTask;
    }

    public Task DeleteSubscriptionAsync(string topicName, string subscriptionName, CancellationToken cancellationToken = default)
    {
        _broker.DeleteSubscription(topicName, subscriptionName);
        return Task.CompletedTask;
    }
}

public class CreateSubscriptionOptions
{
    public CreateSubscriptionOptions(string topicName, string subscriptionName)
    {
        TopicName = topicName;
        SubscriptionName = subscriptionName;
    }

    public string TopicName { get; }
    public string SubscriptionName { get; }
    public TimeSpan AutoDeleteOnIdle { get; set; }
    public TimeSpan DefaultMessageTimeToLive { get; set; }
}
