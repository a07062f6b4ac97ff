/*
 * Adds a progress notification step to a saga as one WorkflowTask for the UserNotification
 * service. It uses the given command name or the default one. It carries the saga's names,
 * instance ID, tenant and tags, plus the caller's percentage and message. No compensating task is
 * added, so this step has nothing to undo.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class UserNotificationServiceTasks
    {
        public const string DefaultCommandName = "CreateNotificationForNewWorkflowInstance";

        public static SagaBuilder AddUserNotifyProgressTask(
            this SagaBuilder sagaBuilder, 
            UserNotificationTaskParameters taskParameters,
            string commandName = "CreateNotificationForNewWorkflowInstance")
        {
            var blockingTask = new WorkflowTask(
                KnownService.UserNotification,
                commandName);

            var commandParameters = new Dictionary<string, object>
                                        {
                                            { "SagaName", sagaBuilder.Saga.SagaName! },
                                            { "HangfireID", sagaBuilder.Saga.HangfireID! },
                                            { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName! },
                                            { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                                            { "PercentageCompleted", taskParameters.PercentageCompleted.ToString()},
                                            { "Message", taskParameters.Message },
                                            { "TenantCode", sagaBuilder.Saga.TenantCode },
                                            { "Tags", sagaBuilder.Saga.Tags },
            };

            blockingTask.Parameters = commandParameters;

            sagaBuilder.AddNextTask(
                blockingTask,
                null);

            return sagaBuilder;
        }
    }
}
