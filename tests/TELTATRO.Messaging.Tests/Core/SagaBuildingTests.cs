/*
 * Checks how SagaBuilder and its extension methods build a saga: the order and numbering of tasks,
 * command and compensating command names, and parameters filled in from the saga configuration
 * such as the trimmed tenant code. It also follows CurrentTask along the success track and back
 * through the compensations, builds tasks from SagaTaskConfiguration entries, where the service
 * chooses the strategy, and round-trips sagas and task stacks through JSON with type names.
 * NewBuilder is shared with the transport tests, so a change to its configuration affects them
 * too.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Serialization;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using DocumentBuilder.Contracts;

namespace TELTATRO.Messaging.Tests.Core;

public class SagaBuildingTests
{
    /// <summary>
    /// The padded default tenant lets the tests check that it is trimmed; CreatedBy together with
    /// the User target type becomes the saga's notification target.
    /// </summary>
    internal static SagaBuilder NewBuilder(string tenant = " ACME ") => new("Billing", new SagaConfiguration
    {
        TenantCode = tenant, Tags = "nightly", CreatedBy = "jdoe", SagaNotificationTargetType = SagaNotificationTargetType.User,
    });

    [Fact]
    public void BuilderExtensionsAddEveryKindOfTaskInOrderWithCompensatingTasksAndParameters()
    {
        // Each extension method appends one task, twelve in all; PublishRoutingSlipEvents adds no
        // task and only sets a flag on the saga.
        var builder = NewBuilder()
            .AddSendEmailTask(EmailTaskParameters.Create("SendEmail", "ACME", "Jo", "jo@example.com", "Hi", "Body", null, null, null))
            .AddSendSMSTask(SMSTaskParameters.CreateForSendSMSTask("ACME", "+100", "Text"))
            .AddBuildDocumentTask("Invoice", "grp", mergeType: "Pdf")
            .AddPublishDocument()
            .BuildDocumentApproverTask("QR", "https://docs/1", "{}", "application/pdf")
            .AddBuildDocumentAndSendEmailTask(BuildDocumentAndSendEmailTaskParameters.Create("ACME", new DocumentParametersSource(), new EmailParametersSource { ToAddress = "a@b" }))
            .AddBuildDocumentAndSendSMSTask(new BuildAndSendSMS { TenantCode = "ACME", SMSParametersSource = new SMSParametersSource { ToMobile = "+1" } })
            .AddETLTask(ETLTaskParameters.Create("Load", "Unload", "Store"), null, null)
            .AddProcessManagerBlockingTask(ProcessManagerTaskParameters.Create("Wait", "Unwait", "pm-in", "pm-out", "{}", TELTATRO.Messaging.Core.Workflow.TaskRequestFlags.None))
            .AddUserNotifyProgressTask(UserNotificationTaskParameters.Create(50, "Half way"))
            .AddUpsertDataListItemTask(CRUDTaskParameters.Create("Upsert", "Store", "Invoices", true, new Dictionary<string, object> { ["No"] = 1 }))
            .AddCustomCommandTask(CustomCommandTaskParameters.Create("Do", "Undo", "custom-q"))
            .PublishRoutingSlipEvents();
        var saga = builder.Saga;

        // Task numbers start at 1 and follow the order in which tasks were added.
        Assert.Equal(Enumerable.Range(1, 12), saga.Tasks.Select(t => t.WorkflowTask.TaskNumber));
        // ETL and process-manager tasks both run as RunBlockingTask, the approver task runs as
        // AssignVerificationCode, and the progress notification runs as
        // CreateNotificationForNewWorkflowInstance.
        Assert.Equal(new[] { "SendEmail", "SendSMS", "BuildDocument", "PublishDocument", "AssignVerificationCode", "BuildDocumentAndSendEmail",
                "BuildDocumentAndSendSMS", "RunBlockingTask", "RunBlockingTask", "CreateNotificationForNewWorkflowInstance", "Upsert", "Do" },
            saga.Tasks.Select(t => t.WorkflowTask.CommandName));
        // Tasks with no undo have null compensating tasks; the process-manager task undoes with
        // RunBlockingTask again, told apart only by its TaskName.
        Assert.Equal(new[] { null, null, "RemoveDocument", "UnpublishDocument", "RevokeVerificationCode", null, null, "RevertBlockingTask", "RunBlockingTask", null, null, "Undo" },
            saga.Tasks.Select(t => t.CompensatingTask?.CommandName));
        // Index 2 is the BuildDocument task, and its tenant is the trimmed code from the saga
        // configuration.
        Assert.Equal("ACME", saga.Tasks[2].WorkflowTask.Parameters["TenantCode"]);
        Assert.Equal("Pdf", saga.Tasks[2].WorkflowTask.Parameters["MergeType"]);
        // The SMS task is given the saga's own instance ID.
        Assert.Equal(saga.InstanceID, saga.Tasks[1].WorkflowTask.Parameters["SagaInstanceID"]);
        // The document source was created empty; the builder fills its Group with the tenant.
        Assert.Equal("ACME", ((DocumentParametersSource)saga.Tasks[5].WorkflowTask.Parameters["DocumentParametersSource"]).Group);
        Assert.IsType<WorkflowBlockingTask>(saga.Tasks[7].WorkflowTask);
        Assert.Equal(("Wait", "Unwait"), ((string)saga.Tasks[8].WorkflowTask.Parameters["TaskName"], (string)saga.Tasks[8].CompensatingTask.Parameters["TaskName"]));
        Assert.IsType<WorkflowDataListTask>(saga.Tasks[10].WorkflowTask);
        Assert.Equal("custom-q", ((WorkflowCustomCommandTask)saga.Tasks[11].WorkflowTask).PublishToQueueName);
        Assert.True(saga.NotifySagaExecutionCoordinatorWhenStateChanges);
        Assert.Equal(new[] { SagaNotificationTargetType.User.ToString(), "jdoe" }, new[] { saga.NotificationTarget.TargetType.ToString(), saga.NotificationTarget.Target });
        // In a fresh saga every task is pending and the current task is the first one.
        Assert.Equal((12, 0, "SendEmail"), (saga.PendingTaskCount, saga.DoneTaskCount, saga.CurrentTask.CommandName));
        // Building the approver task from DocumentApproverTaskParameters routes it to the
        // DocumentApprover service.
        Assert.Equal(KnownService.DocumentApprover, NewBuilder().BuildDocumentApproverTask(DocumentApproverTaskParameters.Create(
            "AssignVerificationCode", null, "QR", "https://docs/1", "{}", "application/pdf")).Saga.CurrentTask.HandledByKnownService);
    }

    [Fact]
    public void CurrentTaskFollowsTheSuccessTrackThenUndoesDoneTasksInReverse()
    {
        var saga = NewBuilder()
            .AddNextTask(KnownService.DocumentBuilder, "A", "UndoA")
            .AddNextTask(KnownService.DocumentBuilder, "B", "UndoB")
            .AddNextTask(KnownService.DocumentBuilder, "C", null).Saga;
        // The first two tasks need both Success and DateCompleted before they count as done.
        foreach (var done in saga.Tasks.Take(2).Select(t => t.WorkflowTask))
        {
            done.Status = WorkflowTaskStatus.Success;
            done.DateCompleted = DateTime.UtcNow;
        }
        // C is current because A and B are done.
        Assert.Equal(("C", 2), (saga.CurrentTask.CommandName, saga.DoneTaskCount));

        // Off the success track, CurrentTask is the compensation of the latest done task; once
        // that compensation has a DateCompleted, the one before it follows.
        saga.IsOnSuccessTrack = false;
        Assert.Equal("UndoB", saga.CurrentTask.CommandName);
        saga.Tasks[1].CompensatingTask.DateCompleted = DateTime.UtcNow;
        Assert.Equal("UndoA", saga.CurrentTask.CommandName);
    }

    [Fact]
    public void ConfigurationPicksTheStrategyByServiceAndCommand()
    {
        // The service name chooses the strategy: ETLRunner becomes a blocking task handled by
        // ProcessManager, and an unknown Communication command name is kept as it is.
        var builder = NewBuilder("ACME").AddTasks(new[]
        {
            new SagaTaskConfiguration { ServiceName = KnownService.ETLRunner, Parameters = new() { ["JobName"] = "Load", ["JobArgs"] = new JArray("x") } },
            new SagaTaskConfiguration { ServiceName = KnownService.Communication, CommandName = "NotAKnownCommand",
                Parameters = new() { ["ToAddress"] = "a@b", ["Subject"] = "S", ["Content"] = "C", ["TenantCode"] = "OTHER" } },
            new SagaTaskConfiguration { ServiceName = KnownService.DocumentApprover, CommandName = "AssignVerificationCode", CompensatingCommandName = "RevokeVerificationCode", Parameters = new() },
            new SagaTaskConfiguration { ServiceName = KnownService.Custom, CommandName = "Do", Parameters = new() { ["PublishToQueueName"] = "q" } },
        });
        var tasks = builder.Saga.Tasks;

        Assert.Equal(new[] { "RunBlockingTask", "NotAKnownCommand", "AssignVerificationCode", "Do" }, tasks.Select(t => t.WorkflowTask.CommandName));
        // The ETL job arguments are serialized into the blocking task's message body.
        Assert.Contains("\"JobArgs\":[\"x\"]", ((WorkflowBlockingTask)tasks[0].WorkflowTask).MessageBody);
        Assert.Equal(new[] { KnownService.ProcessManager, KnownService.Communication, KnownService.DocumentApprover, KnownService.Custom },
            tasks.Select(t => t.WorkflowTask.HandledByKnownService));
        Assert.Equal("RevokeVerificationCode", tasks[2].CompensatingTask.CommandName);

        // A service with no strategy, here Tenancy, is refused with an error that names it.
        var error = Assert.Throws<ArgumentException>(() => builder.AddTasks(new[] { new SagaTaskConfiguration { ServiceName = KnownService.Tenancy, CommandName = "X", Parameters = new() } }));
        Assert.Contains("Tenancy", error.Message);
    }

    [Fact]
    public void ConfigurationWritesTheSagaTenantOverTheConfiguredOne()
    {
        // The configured tenant differs from the saga's, and the percentage is a long.
        var configuration = new SagaTaskConfiguration { ServiceName = KnownService.UserNotification, Parameters = new() { ["TenantCode"] = "OTHER", ["PercentageCompleted"] = 10L } };
        var task = NewBuilder("ACME").AddTasks(new[] { configuration }).Saga.Tasks.Single().WorkflowTask;

        // The saga's tenant is written into the caller's own parameter dictionary, replacing the
        // configured value.
        Assert.Equal("ACME", configuration.Parameters["TenantCode"]);
        // On the task the percentage has become the string 10.
        Assert.Equal(("ACME", "10"), ((string)task.Parameters["TenantCode"], (string)task.Parameters["PercentageCompleted"]));
    }

    [Fact]
    public void SagaRoundTripsThroughJsonWithItsTaskTypesAndGetsADeterministicMessageId()
    {
        // An ETL task with no unload name sits next to a custom task with a compensating command
        // and extra parameters.
        var saga = NewBuilder()
            .AddETLTask(ETLTaskParameters.Create("Load", null, "Store"), "in", "out")
            .AddCustomCommandTask(CustomCommandTaskParameters.Create("Do", "Undo", "q", new Dictionary<string, object> { ["n"] = 1 })).Saga;
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        // TypeNameHandling.All keeps the derived task types through the round trip.
        var copy = JsonConvert.DeserializeObject<Saga>(JsonConvert.SerializeObject(saga, settings), settings);

        Assert.Equal(saga.InstanceID, copy.InstanceID);
        Assert.Equal("in", Assert.IsType<WorkflowBlockingTask>(copy.Tasks[0].WorkflowTask).PublishToQueueName);
        Assert.Equal("q", Assert.IsType<WorkflowCustomCommandTask>(copy.Tasks[1].CompensatingTask).PublishToQueueName);
        Assert.Equal(2, copy.Tasks[1].WorkflowTask.TaskNumber);
        // The ID begins with the instance ID in N form and is built only from state that survives
        // serialization, so the copy gives the same value; a time argument adds one more segment,
        // here 5 for new DateTime(5).
        Assert.Equal($"{saga.InstanceID:N}.1s.Pending.0", SagaMessageID.For(copy));
        Assert.Equal($"{saga.InstanceID:N}.1s.Pending.0.5", SagaMessageID.For(copy, new DateTime(5)));
    }

    [Fact]
    public void TaskStackRoundTripsInOrderWithTaskTypesAndTheirParameterTypes()
    {
        // Two pushes of different task types; the last one pushed must come back on top.
        var stack = new Stack<WorkflowTask>();
        stack.Push(NewBuilder().AddBuildDocumentAndSendEmailTask(BuildDocumentAndSendEmailTaskParameters.Create("ACME",
            new DocumentParametersSource(), new EmailParametersSource { ToAddress = "a@b" })).Saga.CurrentTask);
        stack.Push(new WorkflowBlockingTask("second", "in", "out", "{}"));

        // The converter has to keep the stack order; a plain Stack round trip would reverse it.
        var json = JsonConvert.SerializeObject(stack, new WorkflowTaskStackConverter());
        var copy = JsonConvert.DeserializeObject<Stack<WorkflowTask>>(json, new WorkflowTaskStackConverter());

        // A stack enumerates from the top, so the last task pushed comes first.
        Assert.Equal(new[] { "second", "BuildDocumentAndSendEmail" }, copy.Select(t => t.CommandName));
        Assert.IsType<WorkflowBlockingTask>(copy.Peek());
        // The parameter keeps its declared type and the Group value filled in by the builder.
        Assert.Equal("ACME", Assert.IsType<DocumentParametersSource>(copy.Last().Parameters["DocumentParametersSource"]).Group);

        // With the parameter's type name swapped for an unrelated framework type, the converter
        // throws instead of creating it.
        var otherType = json.Replace("DocumentBuilder.Contracts.DocumentParametersSource, DocumentBuilder.Contracts", "System.Text.StringBuilder, System.Private.CoreLib");
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<Stack<WorkflowTask>>(otherType, new WorkflowTaskStackConverter()));
    }
}
