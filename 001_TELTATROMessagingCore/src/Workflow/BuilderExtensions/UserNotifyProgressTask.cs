/*
 * Queues a UserNotification-service task that reports a saga's progress. It sends the saga's
 * identifiers, tenant code and tags together with a percentage and a message from the caller.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

public static class UserNotifyProgressTask
{
    public const string DefaultCommandName = "CreateNotificationForNewWorkflowInstance";

    public static SagaBuilder AddUserNotifyProgressTask(
        this SagaBuilder sagaBuilder,
        UserNotificationTaskParameters taskParameters,
        string commandName =  "CreateNotificationForNewWorkflowInstance"
       )
    { 

        // The command name defaults to the same text as DefaultCommandName, but any other name
        // passed by the caller is used as given.
        var task = new WorkflowTask(KnownService.UserNotification, commandName);

        // PercentageCompleted is converted to a string, like the instance ID, while Tags is passed
        // as the saga's own value.
        var parameters = new Dictionary<string, object>()
        {
            {"SagaName", sagaBuilder.Saga.SagaName },
            {"HangfireID", sagaBuilder.Saga.HangfireID },
            {"NotificationSagaName", sagaBuilder.Saga.NotificationSagaName },
            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
            {"PercentageCompleted", taskParameters.PercentageCompleted.ToString()},
            {"Message", taskParameters.Message},
            {"TenantCode", sagaBuilder.Saga.TenantCode},
            {"Tags", sagaBuilder.Saga.Tags }
        };

        task.Parameters = parameters;
        sagaBuilder.AddNextTask(
            task);

        return sagaBuilder;
    }
}
