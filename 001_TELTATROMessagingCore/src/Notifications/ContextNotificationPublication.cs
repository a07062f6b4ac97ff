using System;
using System.Threading.Tasks;
using TELTATRO.Messaging.Core.Exceptions;
using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.Core.Notifications;

/// <summary>
/// The context-notification hub: publishes a <see cref="ContextNotification"/> to its
/// topic, deriving the topic — and the publisher — from the notification's source context,
/// so call sites need no broker or topic vocabulary.
/// </summary>
public sealed class ContextNotificationPublication : IContextNotificationPublication
{
    // Notifications carry no .NET type envelope, so the publish must not stamp one.
    private const Newtonsoft.Json.TypeNameHandling NotificationTypeNameHandling =
        Newtonsoft.Json.TypeNameHandling.None;

    private readonly IServiceBusPublisherFactory<ContextNotification> _publisherFactory;
    /// <summary>
    /// Publishers are cached by topic name rather than by source context, so contexts that map to
    /// the same topic share one publisher. Under a race GetOrAdd may run the factory more than
    /// once, but only one publisher is kept.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IMessagePublisher<ContextNotification>> _publishersByTopic = new();

    public ContextNotificationPublication(IServiceBusPublisherFactory<ContextNotification> publisherFactory)
    {
        _publisherFactory = publisherFactory ?? throw new ArgumentNullException(nameof(publisherFactory));
    }

    public async Task Publish(ContextNotification contextNotification)
    {
        if (contextNotification == null)
        {
            throw new ArgumentNullException(nameof(contextNotification));
        }

        // Validation runs before the publisher lookup, so an invalid notification never creates a
        // publisher or reaches the broker.
        contextNotification.ValidateForPublish();

        var response = await PublisherFor(contextNotification.SourceContext)
            .EnqueueMessage(contextNotification, NotificationTypeNameHandling);
        // Only an explicit WasSuccessful of false throws. A null response passes.
        if (response is { WasSuccessful: false })
        {
            throw new ContextNotificationNotPublishedException(contextNotification, response);
        }
    }

    private IMessagePublisher<ContextNotification> PublisherFor(string sourceContext) => _publishersByTopic.GetOrAdd(
        NotificationTopicMessagingConfiguration.TopicNameFor(sourceContext),
        _ => _publisherFactory.CreateMessagePublisher(new NotificationTopicMessagingConfiguration(sourceContext)));
}
