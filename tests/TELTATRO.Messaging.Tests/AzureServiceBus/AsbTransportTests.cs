/*
 * Drives the Azure Service Bus publisher, subscriber, peeker and retry policy end to end through
 * the real client and administration API shapes. Each test builds its own configuration whose
 * endpoint host carries a fresh Guid, so queues, topics and dead-letter contents never carry over
 * between tests. Receive registers a recording handler and only then starts processing, so every
 * delivery lands in a thread-safe queue that the test polls with Wait.Until, because sends and
 * deliveries finish asynchronously. Publishers and subscribers meet only through channel names,
 * which must resolve to the same queue or topic for anything to arrive.
 */
using System.Collections.Concurrent;
using System.Text;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using DocumentBuilder.Contracts;
using Newtonsoft.Json;
using TELTATRO.Messaging.AzureServiceBus;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.AzureServiceBus.Publisher;
using TELTATRO.Messaging.AzureServiceBus.ServiceBus;
using TELTATRO.Messaging.AzureServiceBus.Subscriber;
using TELTATRO.Messaging.Core.Notifications;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.Tests.Core;

namespace TELTATRO.Messaging.Tests.AzureServiceBus;

/// <summary>
/// Runs the 002 transport on the in-process stand-in broker (stubs/Azure.Messaging.ServiceBus); each test gets a
/// broker of its own through its own connection string.
/// </summary>
public class AsbTransportTests
{
    /// <summary>
    /// Peek-and-lock is on so each message has to be completed, abandoned or dead-lettered
    /// explicitly; abandonForRedelivery chooses between the redelivery and dead-letter paths tested
    /// below.
    /// </summary>
    private static ServiceBusConfiguration Configuration(bool abandonForRedelivery = false) => new()
    {
        ConnectionString = $"Endpoint=sb://tests-{Guid.NewGuid():N}.servicebus.stand-in/;SharedAccessKeyName=tests;SharedAccessKey=stand-in",
        UsePeekAndLock = true, AbandonFailedMessagesForRedelivery = abandonForRedelivery,
    };

    /// <summary>
    /// A single ETL task with no queue names; its first WorkflowTask is a WorkflowBlockingTask,
    /// which the first test checks survives transport.
    /// </summary>
    private static Saga NewSaga() => SagaBuildingTests.NewBuilder()
        .AddETLTask(ETLTaskParameters.Create("Load", "Unload", "Store"), null, null).Saga;

    /// <summary>
    /// The handler records the message before calling the optional handler, so a delivery counts
    /// even when that handler throws; the dead-letter test relies on this to count attempts.
    /// </summary>
    private static async Task<ConcurrentQueue<IIncomingMessage<T>>> Receive<T>(IMessageSubscriber<T> subscriber, Func<T, Task> handler = null)
    {
        // The processor calls the handler on its own threads while the test reads the queue, hence
        // the concurrent collection.
        var received = new ConcurrentQueue<IIncomingMessage<T>>();
        subscriber.RegisterHandler(async message =>
        {
            received.Enqueue(message);
            if (handler != null) await handler(message.MessageBody);
        });
        await subscriber.StartProcessing(CancellationToken.None);
        return received;
    }

    [Fact]
    public async Task QueueSubscriberReceivesSingleListAndScheduledSagasAndCompletesThem()
    {
        var configuration = Configuration();
        // The DocumentBuilder routing-slip publisher writes to documentbuilder-rs-inbox, so the
        // mixed-case name given to the subscriber has to reach that same queue for anything to
        // arrive.
        var publisher = new AsbPublisherFactory<Saga>(configuration, null).CreateMessagePublisher(KnownService.DocumentBuilder, true);
        var subscriber = new AsbSubscriberFactory<Saga>(configuration, new RecordingErrorLogger()).CreateMessageSubscriber("DocumentBuilder-RS-Inbox");
        var received = await Receive(subscriber);
        var sagas = Enumerable.Range(0, 4).Select(_ => NewSaga()).ToArray();

        // The single, list and scheduled overloads each get one call, covering all three send
        // paths.
        Assert.True((await publisher.EnqueueMessage(sagas[0])).WasSuccessful);
        await publisher.EnqueueMessage(new List<Saga> { sagas[1], sagas[2] });
        // Scheduled 700 ms ahead, so it must arrive after the three immediate ones; the count of 3
        // is checked before the count of 4.
        await publisher.EnqueueMessage(sagas[3], DateTime.UtcNow.AddMilliseconds(700));

        await Wait.Until(() => received.Count == 3);
        // Delivery order must match publish order, including the two sagas sent as one list.
        Assert.Equal(sagas.Take(3).Select(s => s.InstanceID), received.Select(m => m.MessageBody.InstanceID));
        Assert.IsType<WorkflowBlockingTask>(received.First().MessageBody.Tasks.Single().WorkflowTask);
        await Wait.Until(() => received.Count == 4);
        Assert.Equal(sagas[3].InstanceID, received.Last().MessageBody.InstanceID);
        await subscriber.StopProcessing(CancellationToken.None);
        await subscriber.Close();
        // Once processing has stopped, an empty peek proves every received message was completed
        // rather than left in the queue.
        Assert.Null(await new AsbMessagePeeker<Saga>(configuration).PeekFirstMessageInQueue("documentbuilder-rs-inbox"));

        var logger = new RecordingErrorLogger();
        // An already-cancelled lifetime token makes every send fail; EnqueueMessage reports this
        // through WasSuccessful false instead of throwing.
        var stopped = new AsbPublisherFactory<Saga>(configuration, logger, lifetimeToken: new CancellationToken(true)).CreateMessagePublisher(KnownService.DocumentBuilder, true);
        // A secret is planted in the task parameters after building, so the failure logs must mask
        // it rather than print the message body as it is.
        sagas[0].Tasks[0].WorkflowTask.Parameters["EmailServerPassword"] = "s3cret";
        Assert.False((await stopped.EnqueueMessage(sagas[0])).WasSuccessful);
        Assert.False((await stopped.EnqueueMessage(new List<Saga> { sagas[0] })).WasSuccessful);
        Assert.DoesNotContain(logger.Entries, entry => entry.Contains("s3cret"));
    }

    /// <summary>
    /// With abandonment the message is delivered ten times before it reaches the dead-letter queue;
    /// without it, one failed delivery sends it there straight away.
    /// </summary>
    [Theory]
    [InlineData(true, 10)]
    [InlineData(false, 1)]
    public async Task FailedMessageIsAbandonedForRedeliveryOrDeadLettered(bool abandonForRedelivery, int deliveries)
    {
        var configuration = Configuration(abandonForRedelivery);
        var received = await Receive(new AsbSubscriberFactory<Saga>(configuration, new RecordingErrorLogger()).CreateMessageSubscriber("jobs"),
            _ => throw new InvalidOperationException("handler failed"));
        var saga = NewSaga();

        await new AsbPublisherFactory<Saga>(configuration, null).CreateMessagePublisher("jobs").EnqueueMessage(saga);

        var peeker = new AsbMessagePeeker<Saga>(configuration);
        // The $DeadLetterQueue suffix addresses the queue's dead-letter subqueue; the predicate
        // blocks on Result because Wait.Until takes a synchronous condition.
        await Wait.Until(() => peeker.PeekFirstMessageInQueue("jobs/$DeadLetterQueue").Result != null);
        Assert.Equal(saga.InstanceID, (await peeker.PeekFirstMessageInQueue("jobs/$DeadLetterQueue")).InstanceID);
        Assert.Equal(deliveries, received.Count);
        // Redelivered is true on the last delivery only when there was more than one.
        Assert.Equal(deliveries > 1, received.Last().Redelivered);
    }

    [Fact]
    public async Task TopicSubscriberCreatesItsSubscriptionAndCreatesItAgainWhenDeleted()
    {
        var configuration = Configuration();
        // The topic and subscription names are trimmed and lowercased, giving
        // contract-notifications and shell-a, which the admin calls below use.
        var subscriber = new AsbSubscriberFactory<ContextNotification>(configuration, new RecordingErrorLogger())
            .CreateMessageSubscriber(new NotificationTopicMessagingConfiguration("Contract", "Shell-A"));
        var received = await Receive(subscriber);
        var publication = new ContextNotificationPublication(new AsbPublisherFactory<ContextNotification>(configuration, null));
        var admin = new ServiceBusAdministrationClient(configuration.ConnectionString);
        // Each call builds a new notification, so each publish is checked by its own
        // NotificationID.
        ContextNotification Renewed() => ContextNotification.For("Contract", "Renewed", "ACME", null, DateTime.UtcNow);

        // Creating and starting the subscriber is enough to make the subscription exist before
        // anything is published.
        Assert.True(await admin.SubscriptionExistsAsync("contract-notifications", "shell-a"));
        var first = Renewed();
        await publication.Publish(first);
        await Wait.Until(() => received.Count == 1);
        Assert.Equal(first.NotificationID, received.Single().MessageBody.NotificationID);

        await admin.DeleteSubscriptionAsync("contract-notifications", "shell-a");
        // After the subscription is deleted, the subscriber creates it again by itself; the test
        // waits for that before publishing, so the second notification has somewhere to land.
        await Wait.Until(() => admin.SubscriptionExistsAsync("contract-notifications", "shell-a").Result);
        var second = Renewed();
        await publication.Publish(second);
        await Wait.Until(() => received.Count == 2);
        Assert.Equal(second.NotificationID, received.Last().MessageBody.NotificationID);
        await subscriber.Close();
    }

    [Fact]
    public async Task PeekerReadsMessagesWithoutTakingThem()
    {
        var configuration = Configuration();
        var sagas = Enumerable.Range(0, 3).Select(_ => NewSaga()).ToList();
        await new AsbPublisherFactory<Saga>(configuration, null).CreateMessagePublisher("waiting").EnqueueMessage(sagas);
        var peeker = new AsbMessagePeeker<Saga>(configuration);

        // Peeking leaves messages in place: the first, the first two and then all three come back
        // in send order from the same queue.
        Assert.Equal(sagas[0].InstanceID, (await peeker.PeekFirstMessageInQueue("waiting")).InstanceID);
        Assert.Equal(sagas.Take(2).Select(s => s.InstanceID), (await peeker.PeekMessagesInQueue("waiting", 2)).Select(s => s.InstanceID));
        // Asking for 10 from a queue of 3 returns the 3 that exist.
        Assert.Equal(3, (await peeker.PeekMessagesInQueue("waiting", 10)).Count());
        // A queue that never received anything peeks as null, not as an exception.
        Assert.Null(await peeker.PeekFirstMessageInQueue("empty"));

        // The JSON keeps the parameter type names, and one of them is then swapped for an
        // unrelated framework type.
        var otherType = JsonConvert.SerializeObject(SagaBuildingTests.NewBuilder().AddBuildDocumentAndSendEmailTask(BuildDocumentAndSendEmailTaskParameters.Create("ACME",
                new DocumentParametersSource(), new EmailParametersSource { ToAddress = "a@b" })).Saga, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto })
            .Replace("DocumentBuilder.Contracts.DocumentParametersSource, DocumentBuilder.Contracts", "System.Text.StringBuilder, System.Private.CoreLib");
        // Sent directly through ServiceBusClient, so the substituted type reaches the queue
        // without passing through the publisher.
        await new ServiceBusClient(configuration.ConnectionString).CreateSender("other").SendMessageAsync(new ServiceBusMessage(Encoding.UTF8.GetBytes(otherType)));
        // The peeker has to throw rather than create the substituted type.
        await Assert.ThrowsAnyAsync<Exception>(() => peeker.PeekFirstMessageInQueue("other"));
    }

    [Fact]
    public async Task RetryPolicyRetriesTransientFailuresWithinItsBudgetOnly()
    {
        var logger = new RecordingErrorLogger();
        // A one-second budget allows one retry, as the attempt 1/1 log entry shows.
        var policy = new AzureServiceBusRetryPolicy(logger, TimeSpan.FromSeconds(1));
        var calls = 0;

        // Only the first call throws ServiceBusy, so one retry is enough and the total number of
        // calls is 2.
        await policy.ExecuteAsync(() => ++calls == 1 ? throw new ServiceBusException("busy", ServiceBusFailureReason.ServiceBusy) : Task.CompletedTask);
        Assert.Equal(2, calls);
        Assert.Single(logger.Entries, entry => entry.StartsWith("Azure ServiceBus publish failed (attempt 1/1)"));

        calls = 0;
        // MessagingEntityNotFound is not treated as transient: the policy makes one call and
        // rethrows.
        await Assert.ThrowsAsync<ServiceBusException>(() => policy.ExecuteAsync(() => { calls++; throw new ServiceBusException("gone", ServiceBusFailureReason.MessagingEntityNotFound); }));
        Assert.Equal(1, calls);
        // ComputeRetryCount turns a budget into a number of retries: a zero budget gives 0 and the
        // default budget gives 11.
        Assert.Equal((0, 11), (AzureServiceBusRetryPolicy.ComputeRetryCount(TimeSpan.Zero), AzureServiceBusRetryPolicy.ComputeRetryCount(AzureServiceBusRetryPolicy.DefaultRetryBudget)));
    }
}
