/*
 * Checks how ContextNotification builds its routing key and header properties and how it validates
 * itself, and how ContextNotificationPublication turns a notification into a send. A recording
 * factory and publisher stand in for the bus: they keep every send with its TypeNameHandling and
 * return whatever response a test sets, so failure paths can be forced. Only the
 * MessagingConfiguration overload of the factory is expected to be used; the other overloads throw
 * to make any other path fail.
 */
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.Exceptions;
using TELTATRO.Messaging.Core.Notifications;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.Tests.Core;

public class ContextNotificationTests
{
    /// <summary>
    /// The source context has padding and a dot so the tests can see how routing key and topic name
    /// each normalise it; the tenant parameter lets a test pass a blank tenant.
    /// </summary>
    private static ContextNotification Notification(string tenant = "ACME") =>
        ContextNotification.For(" Contract.Policy ", "Renewed", tenant, new Dictionary<string, dynamic> { ["PolicyNo"] = 5 }, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));

    [Fact]
    public void NotificationCarriesItsRoutingKeyAndHeaderProperties()
    {
        var notification = Notification();

        // The source context is trimmed and lowercased with its dot turned into a hyphen, then
        // joined by dots with the lowercased type and tenant.
        Assert.Equal("contract-policy.renewed.acme", notification.MessageRoutingKey);
        var properties = notification.GetMessageProperties();
        // The header properties carry the type, the tenant, schema version 1 and the notification
        // ID as text.
        Assert.Equal(("Renewed", "ACME", 1, notification.NotificationID.ToString()),
            ((string)properties["NotificationType"], (string)properties["TenantCode"], (int)properties["SchemaVersion"], (string)properties["NotificationID"]));
        // With only SourceContext set, the error names each missing field, in this order.
        var invalid = Assert.Throws<ContextNotificationNotValidException>(() => new ContextNotification { SourceContext = "crud" }.ValidateForPublish());
        Assert.Contains("NotificationType, TenantCode, OccurredUtc", invalid.Message);
    }

    [Fact]
    public async Task PublicationSendsToTheContextTopicAndThrowsWhenTheSendFails()
    {
        var factory = new RecordingPublisherFactory();
        var publication = new ContextNotificationPublication(factory);

        await publication.Publish(Notification());
        // The topic name keeps the dot, unlike the routing key: trimmed, lowercased, plus
        // -notifications.
        Assert.Equal("contract.policy-notifications", factory.Publisher.MessageExchangePublishersChannelName);
        // The notification goes out without .NET type names in its JSON.
        Assert.Equal(TypeNameHandling.None, factory.Publisher.Sent.Single().Handling);

        factory.Publisher.Response = new EnqueueTaskResponse { WasSuccessful = false, Message = "broker down" };
        // An unsuccessful response becomes an exception that carries the publisher's message.
        var failed = await Assert.ThrowsAsync<ContextNotificationNotPublishedException>(() => publication.Publish(Notification()));
        Assert.Contains("broker down", failed.Message);
        // A blank tenant fails validation before any send, so the sent count stays at 2.
        await Assert.ThrowsAsync<ContextNotificationNotValidException>(() => publication.Publish(Notification(tenant: " ")));
        Assert.Equal(2, factory.Publisher.Sent.Count);
        // One publisher is created and reused across all three Publish calls.
        Assert.Equal(1, factory.Created);
    }

    private sealed class RecordingPublisherFactory : IServiceBusPublisherFactory<ContextNotification>
    {
        public RecordingPublisher Publisher { get; private set; }
        public int Created { get; private set; }

        public IMessagePublisher<ContextNotification> CreateMessagePublisher(KnownService knownService, bool useRoutingSlipWorkflows) => throw new NotSupportedException();
        public IMessagePublisher<ContextNotification> CreateMessagePublisher(string forChannelName) => throw new NotSupportedException();

        public IMessagePublisher<ContextNotification> CreateMessagePublisher(MessagingConfiguration configuration)
        {
            Created++;
            return Publisher = new RecordingPublisher(configuration.MessageExchangePublishersChannelName);
        }
    }

    private sealed class RecordingPublisher(string channel) : IMessagePublisher<ContextNotification>
    {
        public List<(ContextNotification Body, TypeNameHandling Handling)> Sent { get; } = new();
        public EnqueueTaskResponse Response { get; set; } = new() { WasSuccessful = true };
        public string MessageExchangePublishersChannelName => channel;

        /// <summary>
        /// Records the handling along with the body so the test can check which TypeNameHandling
        /// the publication passes.
        /// </summary>
        public Task<EnqueueTaskResponse> EnqueueMessage(ContextNotification body, TypeNameHandling handling = TypeNameHandling.All)
        {
            Sent.Add((body, handling));
            return Task.FromResult(Response);
        }

        public Task<EnqueueTaskResponse> EnqueueMessage(IList<ContextNotification> bodies, TypeNameHandling handling = TypeNameHandling.All) => throw new NotSupportedException();
        public Task<EnqueueTaskResponse> EnqueueMessage(ContextNotification body, DateTime? at, TypeNameHandling handling = TypeNameHandling.All) => throw new NotSupportedException();
    }
}
