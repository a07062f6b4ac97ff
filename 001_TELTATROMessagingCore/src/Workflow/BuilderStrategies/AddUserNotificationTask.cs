/*
 * Strategy that adds a user progress-notification task. It parses UserNotificationTaskParameters
 * and always sends UserNotificationServiceTasks.DefaultCommandName as the command. It is not a
 * service default, so ConfigurableTasks selects it only when the command name is empty or equals
 * that default. A configured command name therefore never changes which command is sent.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderStrategies
{
    public class AddUserNotificationTask : IAddTaskToSagaStrategy
    {
        public KnownService ServiceName => KnownService.UserNotification;

        public bool IsDefaultTaskForService { get; }

        public string DefaultCommandName => UserNotificationServiceTasks.DefaultCommandName;

        public string DefaultCompensatingCommandName => null;

        public void AddTask(SagaBuilder builder, SagaTaskConfiguration sagaTaskConfiguration)
        {
            builder.AddUserNotifyProgressTask(UserNotificationTaskParameters.Create(sagaTaskConfiguration.Parameters), DefaultCommandName);
        }

        public void AddTask(SagaBuilder builder, Dictionary<string, object> parameters)
        {            
            builder.AddUserNotifyProgressTask(UserNotificationTaskParameters.Create(parameters), DefaultCommandName);
        }
    }
}
