using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.UI.Components.Model;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace TELTATRO.Messaging.UI.Components.Notifications;

/// <summary>
/// Subscribes to an Azure Service Bus subscription that receives all saga notification messages
/// and forwards them to connected SignalR clients so they appear as toast notifications on screen.
/// </summary>
internal class ServiceBusMessagingForSagaUserNotifications : IHostedService
{
    private readonly IServiceBusSubscriberFactory<Saga> _serviceBusSubscriberFactory;
    private readonly IHubContext<NotificationHub> _hubContext;
    private readonly UiNotificationsCache _uiNotificationsCache;
    private readonly string _sessionRoutingIdentifier;

    private IMessageSubscriber<Saga>? _messageSubscriber;

    /// <param name="serviceBusSubscriberFactory">Factory used to create a message subscriber connected to the saga notification subscription on Azure Service Bus.</param>
    /// <param name="hubContext">SignalR hub context used to push notification events to connected browser clients.</param>
    /// <param name="uiNotificationsCache">In-memory cache of recent notifications so new page loads can retrieve recent history.</param>
    /// <param name="sessionRoutingIdentifier">Identifier passed to the subscriber to route messages to this instance.</param>
    public ServiceBusMessagingForSagaUserNotifications(IServiceBusSubscriberFactory<Saga> serviceBusSubscriberFactory,
                                                       IHubContext<NotificationHub> hubContext,
                                                       UiNotificationsCache uiNotificationsCache,
                                                       string sessionRoutingIdentifier)
    {
        _serviceBusSubscriberFactory = serviceBusSubscriberFactory;
        _hubContext = hubContext;
        _uiNotificationsCache = uiNotificationsCache;
        _sessionRoutingIdentifier = sessionRoutingIdentifier;
    }

    /// <summary>
    /// Builds the subscriber and registers the handler before processing starts, so no message
    /// arrives without a handler to receive it.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The subscriber takes a topic subscription of its own on the notification channel, named
        // by the session routing identifier given at construction.
        _messageSubscriber = _serviceBusSubscriberFactory.CreateMessageSubscriber(KnownService.NotificationChannel, false,
                                                                                  _sessionRoutingIdentifier);

        _messageSubscriber.RegisterHandler(ProcessIncomingMessage);

        await _messageSubscriber.StartProcessing(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // StopAsync can run even if StartAsync never got as far as creating a subscriber, so the
        // null check keeps shutdown from throwing.
        if (_messageSubscriber != null)
        {
            // Processing is stopped before the subscriber is closed, so no handler call is still
            // using it while it closes.
            await _messageSubscriber.StopProcessing(cancellationToken);
            await _messageSubscriber.Close();
        }
    }

    /// <summary>
    /// Reads the Saga from the incoming Service Bus message, builds a UiNotification from the current
    /// task status, caches it, and pushes it to all connected SignalR clients so the toast/panel updates live.
    /// </summary>
    /// <param name="incomingMessage">Service Bus message whose body contains the Saga state at the moment of publish.</param>
    private async Task ProcessIncomingMessage(IIncomingMessage<Saga> incomingMessage)
    {
        // Any exception stops here, including the NotSupportedException below, so one bad message
        // neither reaches the subscriber nor stops later messages.
        try
        {
            var saga = incomingMessage.MessageBody;
            // Only the current task is read, so each message yields exactly one notification for
            // the task the saga is on when published.
            var task = saga.CurrentTask;

            // The status picks which of the task's three messages is shown: the start, success or
            // failure text.
            switch (task.Status)
            {
                case WorkflowTaskStatus.InProgress:
                    await SendTaskExecutionUserNotification(task.Status, saga.NotificationTarget, saga.InstanceID, task.TaskNumber, task.NotificationMessageOnStart, saga.NotificationSagaName);
                    break;
                case WorkflowTaskStatus.Success:
                    await SendTaskExecutionUserNotification(task.Status, saga.NotificationTarget, saga.InstanceID, task.TaskNumber, task.NotificationMessageOnSuccess, saga.NotificationSagaName);
                    break;
                case WorkflowTaskStatus.Failure:
                    await SendTaskExecutionUserNotification(task.Status, saga.NotificationTarget, saga.InstanceID, task.TaskNumber, task.NotificationMessageOnFailure, saga.NotificationSagaName);
                    break;
                // Any other status throws on purpose, so it is dropped by the catch below and no
                // notification is cached or sent.
                default:
                    throw new NotSupportedException();
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Builds a display-ready UiNotification, caches it so page reloads can replay it, then broadcasts it
    /// to every connected browser client via the "NewNotification" SignalR method.
    /// </summary>
    /// <param name="taskStatus">Current status of the task ("InProgress", "Success", or "Failure").</param>
    /// <param name="notificationTarget">Indicates whether this is a success, failure, or general notification.</param>
    /// <param name="sagaId">Unique identifier of the saga instance, combined with the task number to form a stable notification UID.</param>
    /// <param name="taskNumber">Index of the task within the saga workflow, used together with sagaId as the notification UID.</param>
    /// <param name="notificationMessage">Human-readable message to display in the toast or panel.</param>
    /// <param name="notificationSagaName">Name of the saga, shown in the notification header.</param>
    private async Task SendTaskExecutionUserNotification(WorkflowTaskStatus taskStatus, SagaNotificationTarget notificationTarget, Guid sagaId, int taskNumber, string notificationMessage, string notificationSagaName)
    {
        // The Uid is the saga id and task number, for example "<guid>|3", so each status change of
        // the same task replaces one entry instead of adding another.
        var notification = new UiNotification($"{sagaId}|{taskNumber}", notificationSagaName, taskStatus, notificationTarget, notificationMessage);
        // The notification is cached before it is broadcast, so a page that loads during the send
        // still finds it in the cache.
        _uiNotificationsCache.CacheNotification(notification);
        // Every connected client receives every notification; nothing here filters by user or
        // session.
        await _hubContext.Clients.All.SendAsync("NewNotification", notification);
    }
}
