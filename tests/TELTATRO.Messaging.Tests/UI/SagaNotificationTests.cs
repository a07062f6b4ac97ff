/*
 * Checks the UI notification flow: sagas published to the notification channel become one cached
 * notification per task through the hosted subscriber, and the toast list and panel render such
 * notifications. The first test wires services as UiNotificationsSetup does for a shell, then
 * republishes one saga with a single task's status changed each time and waits for the cache to
 * reflect it. The other two render components with bUnit and hand them UiNotification objects
 * directly, once through each component's dispatcher and once from many thread-pool threads.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.Tests.Core;
using TELTATRO.Messaging.UI.Components;
using TELTATRO.Messaging.UI.Components.Model;
using TELTATRO.Messaging.UI.Components.Notifications;

namespace TELTATRO.Messaging.Tests.UI;

/// <summary>
/// The notification side as a shell joins it (UiNotificationsSetup), on the stand-in Azure Service Bus broker.
/// </summary>
public class SagaNotificationTests
{
    [Fact]
    public async Task EachTaskStateBecomesOneCachedNotificationForItsTask()
    {
        var services = new ServiceCollection().AddLogging().AddMemoryCache();
        services.AddSignalR();
        // A fresh GUID in the endpoint keeps this test's broker namespace apart from any other.
        var configuration = new ServiceBusConfiguration { ConnectionString = $"Endpoint=sb://ui-{Guid.NewGuid():N}.stand-in/", UsePeekAndLock = true };
        UiNotificationsSetup.ConfigureServices(services, configuration, new RecordingErrorLogger(), "shell-a");
        var provider = services.BuildServiceProvider();
        // Setup registers exactly one hosted service, the notification subscriber, which the test
        // starts and stops itself.
        var subscriber = provider.GetServices<IHostedService>().Single();
        await subscriber.StartAsync(CancellationToken.None);
        var cache = provider.GetRequiredService<UiNotificationsCache>();
        var publisher = provider.GetRequiredService<IServiceBusPublisherFactory<Saga>>()
            .CreateMessagePublisher(new KnownServiceTopicMessagingConfiguration(KnownService.NotificationChannel, null));
        var saga = SagaBuildingTests.NewBuilder("ACME")
            .AddETLTask(ETLTaskParameters.Create("Load", null, "Store", notificationMessageOnStart: "Loading", notificationMessageOnSuccess: "Loaded", notificationMessageOnFailure: "Not loaded"), null, null)
            .AddETLTask(ETLTaskParameters.Create("Copy", null, "Store", notificationMessageOnFailure: "Not copied"), null, null).Saga;
        // The first task has start, success and failure texts; the second has only a failure text.
        var (first, second) = (saga.Tasks[0].WorkflowTask, saga.Tasks[1].WorkflowTask);

        // Sets one task's status, publishes the whole saga and waits until the cache holds that
        // task's notification, keyed "InstanceID|TaskNumber", with the new status; it then checks
        // the total count and that task's message.
        async Task Publish(WorkflowTask task, WorkflowTaskStatus status, int expectedCount, string expectedMessage)
        {
            task.Status = status;
            await publisher.EnqueueMessage(saga);
            await Wait.Until(() => cache.GetCachedNotifications().Any(n => n.Uid == $"{saga.InstanceID}|{task.TaskNumber}" && n.TaskStatus == status));
            Assert.Equal(expectedCount, cache.GetCachedNotifications().Count);
            Assert.Equal(expectedMessage, cache.GetCachedNotifications().Single(n => n.Uid == $"{saga.InstanceID}|{task.TaskNumber}").Message);
        }

        await Publish(first, WorkflowTaskStatus.InProgress, 1, "Loading");
        // The same task moving on replaces its entry, so the count stays at 1 while the text
        // changes from "Loading" to "Loaded".
        await Publish(first, WorkflowTaskStatus.Success, 1, "Loaded");
        first.DateCompleted = DateTime.UtcNow;
        // The second task has its own key, so the count becomes 2 and the first task's Success
        // entry stays.
        await Publish(second, WorkflowTaskStatus.Failure, 2, "Not copied");
        // Pending has no notification text, so there is nothing to wait for; the fixed delay gives
        // the message time to be handled before the cache is read.
        second.Status = WorkflowTaskStatus.Pending;
        await publisher.EnqueueMessage(saga);
        await Task.Delay(300);

        var notifications = cache.GetCachedNotifications();
        // The Pending publish neither added nor removed an entry: the cache still holds Success,
        // then Failure.
        Assert.Equal([WorkflowTaskStatus.Success, WorkflowTaskStatus.Failure], notifications.Select(n => n.TaskStatus));
        // Every notification carries the saga name and the user target that the builder set on the
        // saga.
        Assert.All(notifications, n => Assert.Equal(("Billing", SagaNotificationTargetType.User, "jdoe"), (n.NotificationSagaName, n.NotificationTarget.TargetType, n.NotificationTarget.Target)));
        await subscriber.StopAsync(CancellationToken.None);
    }

    [Fact]
    public void AFailedTaskShowsTheWarningIconAndItsFailureTextInTheToastsAndThePanel()
    {
        using var context = new BunitContext();
        // The arguments are key, saga name, status, null and the message.
        var failed = new UiNotification("saga|2", "Billing", WorkflowTaskStatus.Failure, null, "Not copied");
        var toasts = context.Render<NotificationToastList>();
        var panel = context.Render<NotificationListPanel>();

        // Each PrependNotification runs on its component's dispatcher; the returned tasks are not
        // awaited, and the Find calls below expect the render to be done by then.
        _ = toasts.InvokeAsync(() => toasts.Instance.PrependNotification(failed));
        _ = panel.InvokeAsync(() => panel.Instance.PrependNotification(failed));

        foreach (var shown in new[] { toasts.Find(".toast"), panel.Find(".list-group-item") })
        {
            // A Failure status shows the warning triangle in both places.
            Assert.NotNull(shown.QuerySelector(".text-warning .fa-exclamation-triangle"));
            Assert.Contains("Not copied", shown.TextContent);
        }
    }

    [Fact]
    public async Task NotificationsArrivingTogetherFromOtherThreadsAreAllListed()
    {
        using var context = new BunitContext();
        var panel = context.Render<NotificationListPanel>();

        // The 2000 calls come from thread-pool threads rather than the dispatcher, and each must
        // end up as its own list item.
        await Task.WhenAll(Enumerable.Range(0, 2000).Select(i => Task.Run(() =>
            panel.Instance.PrependNotification(new UiNotification($"saga|{i}", "Billing", WorkflowTaskStatus.InProgress, null, $"Task {i}")))));

        panel.WaitForAssertion(() => Assert.Equal(2000, panel.FindAll(".list-group-item").Count));
    }
}
