/*
 * Exercises the RabbitMQ publisher and subscriber factories end to end against a live broker:
 * queue delivery of typed sagas (single, batched and scheduled), topic notifications with their
 * routing key and headers, redelivery then dead-lettering when a handler throws, and publishing
 * failures. Each test builds its factories from Configuration(), and queue, topic and subscription
 * names carry the Run suffix so that runs sharing a broker do not see each other's messages.
 * Receive registers a handler and starts consumption, then returns a dictionary that fills on the
 * subscriber's own threads, which the tests poll with Wait.Until.
 */
using System.Collections.Concurrent;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using TELTATRO.Messaging.Core.Notifications;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Publisher;
using TELTATRO.Messaging.MTRabbitMQ.Subscriber;
using TELTATRO.Messaging.Tests.Core;

namespace TELTATRO.Messaging.Tests.RabbitMQ;

/// <summary>
/// Runs against the RabbitMQ server that .ci/run starts; the host comes from RABBITMQ_HOST (default localhost).
/// </summary>
public class RabbitTransportTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Eight hex characters of a fresh GUID, fixed for the whole class, e.g. "3f9a01bc"; appended
    /// to every queue, topic and subscription name.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A host argument overrides RABBITMQ_HOST, as the unreachable-broker test needs.
    /// MaxDeliveryAttempts of 3 is the count the dead-letter test expects the failing handler to
    /// run, and the short nack delay keeps those redeliveries quick.
    /// </summary>
    private static RabbitServiceBusConfiguration Configuration(string host = null) => new()
    {
        RabbitHost = host ?? Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost",
        RabbitUsername = "guest", RabbitPassword = "guest", CallingApplicationName = "teltatro-tests",
        NackDelayMilliseconds = 50, MaxDeliveryAttempts = 3,
    };

    /// <summary>
    /// One ETL task on the shared builder; the first test expects it to arrive named "Billing" with
    /// its task still a WorkflowBlockingTask after the trip through the broker.
    /// </summary>
    private static Saga NewSaga() => SagaBuildingTests.NewBuilder()
        .AddETLTask(ETLTaskParameters.Create("Load", "Unload", "Store"), null, null).Saga;

    /// <summary>Starts the subscriber and hands back what it receives, keyed by instance.</summary>
    private static async Task<ConcurrentDictionary<Guid, Saga>> Receive(IMessageSubscriber<Saga> subscriber, Func<Saga, Task> handler = null)
    {
        // Keyed by InstanceID, so a redelivered message overwrites its earlier entry instead of
        // adding a second one.
        var received = new ConcurrentDictionary<Guid, Saga>();
        subscriber.RegisterHandler(async message =>
        {
            // Recorded before the handler runs, so a message whose handler throws still counts as
            // received.
            received[message.MessageBody.InstanceID] = message.MessageBody;
            if (handler != null) await handler(message.MessageBody);
        });
        // The handler is registered first, so it is in place when consumption begins.
        await subscriber.StartProcessing(CancellationToken.None);
        return received;
    }

    [Fact]
    public async Task QueuesCarryTypedSagasByConfigurationAndChannelName()
    {
        var publishers = new RabbitPublisherFactory<Saga>(Configuration(), null);
        var subscribers = new RabbitSubscriberFactory<Saga>(Configuration(), null);
        var orders = new QueueMessagingConfiguration($"Orders{Run}", false);
        var inbox = subscribers.CreateMessageSubscriber($"orders{Run}-inbox");
        var outbox = subscribers.CreateMessageSubscriber(orders);
        // Index 0 is the inbox subscriber and index 1 the outbox; the waits below index into this
        // pair.
        var received = new[] { await Receive(inbox), await Receive(outbox) };
        var sagas = Enumerable.Range(0, 3).Select(_ => NewSaga()).ToArray();

        // The test expects a saga enqueued through the orders configuration to reach the
        // subscriber made for "orders…-inbox", while the subscriber made from that same
        // configuration gets what is sent to "Orders…-Outbox"; the names differ in case and still
        // match.
        Assert.True((await publishers.CreateMessagePublisher(orders).EnqueueMessage(sagas[0])).WasSuccessful);
        // The list overload sends both sagas in one call; each must still arrive as its own
        // message under its own InstanceID.
        await publishers.CreateMessagePublisher($"Orders{Run}-Outbox").EnqueueMessage(new List<Saga> { sagas[1], sagas[2] });

        await Wait.Until(() => received[0].ContainsKey(sagas[0].InstanceID));
        var fromInbox = received[0][sagas[0].InstanceID];
        Assert.Equal("Billing", fromInbox.SagaName);
        Assert.IsType<WorkflowBlockingTask>(fromInbox.Tasks.Single().WorkflowTask);
        await Wait.Until(() => received[1].ContainsKey(sagas[1].InstanceID) && received[1].ContainsKey(sagas[2].InstanceID));

        var scheduled = (Saga: NewSaga(), At: DateTime.UtcNow.AddMilliseconds(700));
        await publishers.CreateMessagePublisher(orders).EnqueueMessage(scheduled.Saga, scheduled.At);
        await Wait.Until(() => received[0].ContainsKey(scheduled.Saga.InstanceID));
        // Checked only after arrival, so a delivery made before the scheduled time fails the test.
        Assert.True(DateTime.UtcNow >= scheduled.At);
        foreach (var subscriber in new[] { inbox, outbox }) await subscriber.Close();
    }

    [Fact]
    public async Task ContextNotificationsReachTopicSubscriptionsWithRoutingKeyAndHeaders()
    {
        var topic = new NotificationTopicMessagingConfiguration($"Contract{Run}", $"tests-{Run}");
        var subscription = new RabbitSubscriberFactory<ContextNotification>(Configuration(), null).CreateMessageSubscriber(topic);
        var received = new TaskCompletionSource<ContextNotification>();
        // TrySetResult rather than SetResult, so a second delivery does not throw inside the
        // handler.
        subscription.RegisterHandler(message => Task.FromResult(received.TrySetResult(message.MessageBody)));
        await subscription.StartProcessing(CancellationToken.None);
        // A plain queue on the same topic shows the routing key and headers as the broker delivers them.
        var rabbit = Configuration();
        await using var connection = await new ConnectionFactory { HostName = rabbit.RabbitHost, UserName = rabbit.RabbitUsername, Password = rabbit.RabbitPassword }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // With no arguments the client declares a server-named, exclusive, auto-delete queue that
        // goes away with this connection.
        var observer = (await channel.QueueDeclareAsync()).QueueName;
        // Bound with "#" to the exchange named after the topic, so it copies every routing key;
        // the bind comes before the publish because a topic exchange routes only to queues bound
        // at that moment.
        await channel.QueueBindAsync(observer, topic.TopicName, "#");
        var notification = ContextNotification.For($"Contract{Run}", "Renewed", "ACME", new Dictionary<string, dynamic> { ["PolicyNo"] = 5 }, DateTime.UtcNow);

        await new ContextNotificationPublication(new RabbitPublisherFactory<ContextNotification>(Configuration(), null)).Publish(notification);

        var arrived = await received.Task.WaitAsync(Patience);
        // The cast to long accepts PolicyNo whatever integer type the payload is deserialized
        // into.
        Assert.Equal((notification.NotificationID, 5L), (arrived.NotificationID, (long)arrived.Payload["PolicyNo"]));
        var delivery = await channel.BasicGetAsync(observer, autoAck: true);
        // Context, event name and tenant code are joined by dots and lowercased: "Contract"+Run,
        // "Renewed" and "ACME" give "contract<run>.renewed.acme".
        Assert.Equal($"contract{Run}.renewed.acme", delivery.RoutingKey);
        var headers = delivery.BasicProperties.Headers;
        // The client hands string header values back as UTF-8 byte arrays, hence the casts and
        // decoding.
        Assert.Equal(("ACME", notification.NotificationID.ToString()),
            (Encoding.UTF8.GetString((byte[])headers["TenantCode"]), Encoding.UTF8.GetString((byte[])headers["NotificationID"])));
        await subscription.Close();
    }

    [Fact]
    public async Task FailingHandlerIsRetriedThenTheMessageIsDeadLettered()
    {
        var queue = $"failing-{Run}";
        var subscribers = new RabbitSubscriberFactory<Saga>(Configuration(), null);
        var subscriber = subscribers.CreateMessageSubscriber(queue);
        var attempts = 0;
        // Each attempt is counted with Interlocked because deliveries run on the subscriber's
        // threads; the handler then always throws.
        await Receive(subscriber, _ => { Interlocked.Increment(ref attempts); throw new InvalidOperationException("handler failed"); });
        // The dead-letter queue is the work queue's name plus ".dlq", read with an ordinary
        // subscriber.
        var deadLetters = await Receive(subscribers.CreateMessageSubscriber(queue + ".dlq"));
        var saga = NewSaga();

        await new RabbitPublisherFactory<Saga>(Configuration(), null).CreateMessagePublisher(queue).EnqueueMessage(saga);

        await Wait.Until(() => deadLetters.ContainsKey(saga.InstanceID));
        // Once the dead-letter queue holds the saga, the handler has run exactly
        // MaxDeliveryAttempts (3) times.
        Assert.Equal(3, attempts);
        // After the failures the subscriber still consumes, has a last receive time, has no
        // handler running now, and is healthy even with a zero tolerance.
        var health = ((IProvideSubscriberHealth)subscriber).Health;
        Assert.True(health.IsConsuming);
        Assert.NotNull(health.LastMessageReceivedUtc);
        Assert.Null(health.HandlerRunningSinceUtc);
        Assert.True(health.IsHealthy(TimeSpan.Zero));
        await subscriber.Close();
        Assert.False(((IProvideSubscriberHealth)subscriber).Health.IsConsuming);
    }

    [Fact]
    public async Task PublishingToAnUnreachableBrokerRetriesWithinItsBudgetThenFails()
    {
        var logger = new RecordingErrorLogger();
        var unreachable = Configuration(Environment.GetEnvironmentVariable("RABBITMQ_UNREACHABLE_HOST") ?? "127.0.0.2");
        // The third argument is a one-second retry budget; the log check below expects a single
        // attempt within it ("attempt 1/1").
        var publisher = new RabbitPublisherFactory<Saga>(unreachable, logger, TimeSpan.FromSeconds(1)).CreateMessagePublisher("nowhere");

        // Once the budget is spent, the client's BrokerUnreachableException reaches the caller
        // instead of a failed result.
        await Assert.ThrowsAsync<BrokerUnreachableException>(() => publisher.EnqueueMessage(NewSaga()));
        Assert.Contains(logger.Entries, entry => entry.StartsWith("RabbitMQ publish failed (attempt 1/1)"));

        // The lifetime token is cancelled from the start, and the publish is expected to return an
        // unsuccessful result rather than throw.
        var stopped = new RabbitPublisherFactory<Saga>(Configuration(), logger, lifetimeToken: new CancellationToken(true)).CreateMessagePublisher("nowhere");
        var saga = NewSaga();
        // A password parameter is planted in the saga; the shared logger, which holds entries from
        // both publishes, must not contain its value.
        saga.Tasks[0].WorkflowTask.Parameters["EmailServerPassword"] = "s3cret";
        Assert.False((await stopped.EnqueueMessage(saga)).WasSuccessful);
        Assert.DoesNotContain(logger.Entries, entry => entry.Contains("s3cret"));
    }
}
