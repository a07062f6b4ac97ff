/*
 * Queues a pair of blocking tasks for a process manager reached through caller-supplied publish
 * and response queues. Both tasks share the command name, queues and message body. They differ
 * only in the TaskName entry, which holds TaskName for the forward task and CompensatingTaskName
 * for the compensating one.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

public static class ProcessManagerBlockingTask
{
    public static SagaBuilder AddProcessManagerBlockingTask(
        this SagaBuilder sagaBuilder,
        ProcessManagerTaskParameters taskParameters)
    {

        var task = new WorkflowBlockingTask("RunBlockingTask", taskParameters.PublishToQueueName, taskParameters.ResponseFromQueueName, taskParameters.MessageBody);

        var compensatingTask = new WorkflowBlockingTask("RunBlockingTask", taskParameters.PublishToQueueName, taskParameters.ResponseFromQueueName, taskParameters.MessageBody);

        var processManagerParameters = new Dictionary<string, object>() 
        {
            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
            {"TaskName", taskParameters.TaskName},
            {"SagaName",sagaBuilder.Saga.SagaName },
            {"HangfireID", sagaBuilder.Saga.HangfireID },
            {"NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
        };

        // A separate dictionary is built rather than reusing the first, so the two tasks never
        // share a parameter map and their TaskName entries stay distinct.
        var compensatingProcessManagerParameters = new Dictionary<string, object>()
        {
            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
            {"TaskName", taskParameters.CompensatingTaskName},
            {"SagaName",sagaBuilder.Saga.SagaName },
            {"HangfireID", sagaBuilder.Saga.HangfireID },
            {"NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
        };

        task.Parameters = processManagerParameters;
        // The same TaskRequestFlags value, such as AddDatabaseConnectionComponentsToParameters, is
        // applied to both tasks.
        task.TaskRequestFlags = taskParameters.TaskRequestFlags;
        compensatingTask.Parameters = compensatingProcessManagerParameters;
        compensatingTask.TaskRequestFlags = taskParameters.TaskRequestFlags;
        sagaBuilder.AddNextTask(
            task,
            compensatingTask);

        return sagaBuilder;
    }
}
