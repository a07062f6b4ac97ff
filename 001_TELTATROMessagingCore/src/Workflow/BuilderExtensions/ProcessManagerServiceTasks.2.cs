/*
 * Adds a process manager step to a saga as a blocking task plus a compensating blocking task. Both
 * tasks use the command name RunBlockingTask and the same queues and message body from the
 * parameters. They differ only in the TaskName parameter, which holds the task name or the
 * compensating task name. Each task also gets the saga's instance ID, names and Hangfire ID, along
 * with the caller's request flags.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class ProcessManagerServiceTasks
    {
        public static SagaBuilder AddProcessManagerBlockingTask(
            this SagaBuilder sagaBuilder, 
            ProcessManagerTaskParameters taskParameters)
        {
            // The queue names are marked non-null with !, so callers must set both of them on the
            // parameters.
            var blockingTask = new WorkflowBlockingTask(
                "RunBlockingTask",
                taskParameters.PublishToQueueName!,
                taskParameters.ResponseFromQueueName!,
                taskParameters.MessageBody);

            var compensateTask = new WorkflowBlockingTask(
                "RunBlockingTask",
                taskParameters.PublishToQueueName!,
                taskParameters.ResponseFromQueueName!,
                taskParameters.MessageBody);

            var commandParameters = new Dictionary<string, object?>
                                        {
                                            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
                                            { "TaskName",  taskParameters.TaskName},
                                            { "SagaName", sagaBuilder.Saga.SagaName},
                                            { "HangfireID", sagaBuilder.Saga.HangfireID},
                                            { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
            };

            // This is a separate dictionary because TaskName must differ between the run task and
            // the compensating task.
            var compensatingCommandParameters = new Dictionary<string, object?>
                                        {
                                            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
                                            { "TaskName", taskParameters.CompensatingTaskName},
                                            { "SagaName", sagaBuilder.Saga.SagaName},
                                            { "HangfireID", sagaBuilder.Saga.HangfireID},
                                            { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
            };

            blockingTask.Parameters = commandParameters;
            // Both tasks carry the same request flags.
            blockingTask.TaskRequestFlags = taskParameters.TaskRequestFlags;

            compensateTask.Parameters = compensatingCommandParameters;
            compensateTask.TaskRequestFlags = taskParameters.TaskRequestFlags;

            sagaBuilder.AddNextTask(
                blockingTask,
                compensateTask);

            return sagaBuilder;
        }

    }
}
