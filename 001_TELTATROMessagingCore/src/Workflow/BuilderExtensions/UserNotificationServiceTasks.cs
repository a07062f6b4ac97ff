/*
 * Adds a progress-notification step for the user-notification service to a saga under
 * construction, copying the saga's identity fields and the caller's message into the step's
 * parameters.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using System.Collections.Generic;
    using ServiceBus.Configuration;
    using Tasks;
    using Parameters;

    public static class UserNotificationServiceTasks
    {
        public const string DefaultCommandName = "CreateNotificationForNewWorkflowInstance";

        /// <summary>
        /// A caller-supplied commandName replaces the default, and the builder instance passed in
        /// is returned after the task is added.
        /// </summary>
        public static SagaBuilder AddUserNotifyProgressTask(this SagaBuilder sagaBuilder, UserNotificationTaskParameters taskParameters, string commandName = DefaultCommandName)
        {
            // PercentageCompleted is sent as its ToString text, and TenantCode is trimmed, with a
            // null code staying null through ?. The step is added with a null undo task, so it has
            // no compensating step.
            var progressUserMessageTask = new WorkflowTask(KnownService.UserNotification, commandName);

            // design a progress notification
            var progressTaskParamsList = new Dictionary<string, dynamic>
                {
                    { "SagaName", sagaBuilder.Saga.SagaName },
                    { "HangfireID", sagaBuilder.Saga.HangfireID },
                    { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName },
                    { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                    { "PercentageCompleted", taskParameters.PercentageCompleted.ToString() },
                    { "Message", taskParameters.Message },
                    { "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() },
                    { "Tags", sagaBuilder.Saga.Tags }
                };

            // add progress user notification to task
            progressUserMessageTask.Parameters = progressTaskParamsList;

            // add user progress notification to saga
            sagaBuilder.AddNextTask(progressUserMessageTask, null);

            return sagaBuilder;
        }
    }
}
