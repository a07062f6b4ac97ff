namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using System.Collections.Generic;
    using Parameters;
    using Tasks;

    /// <summary>
    /// Adds a process manager blocking step whose forward and compensating tasks differ only in
    /// TaskName.
    /// </summary>
    public static class ProcessManagerServiceTasks
    {
        /// <summary>
        /// The two tasks get separate parameter dictionaries, so TaskName can differ between them.
        /// Both still share MessageBody and queues, and no TenantCode is sent.
        /// </summary>
        public static SagaBuilder AddProcessManagerBlockingTask(this SagaBuilder sagaBuilder, ProcessManagerTaskParameters taskParameters)
        {
            // create a 'first task' object to use in the task step
            var taskCommand = new WorkflowBlockingTask("RunBlockingTask", taskParameters.PublishToQueueName, taskParameters.ResponseFromQueueName, taskParameters.MessageBody);

            // create a 'if the task fails' object to use in a compensating task step
            var undoTaskCommand = new WorkflowBlockingTask("RunBlockingTask", taskParameters.PublishToQueueName, taskParameters.ResponseFromQueueName, taskParameters.MessageBody);

            // define params
            var taskParamsList = new Dictionary<string, dynamic>
                {
                    { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                    { "TaskName", taskParameters.TaskName },
                    { "SagaName", sagaBuilder.Saga.SagaName },
                    { "HangfireID", sagaBuilder.Saga.HangfireID },
                    { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
                };

            var undoTaskParamsList = new Dictionary<string, dynamic>
                {
                    { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                    { "TaskName", taskParameters.CompensatingTaskName },
                    { "SagaName", sagaBuilder.Saga.SagaName },
                    { "HangfireID", sagaBuilder.Saga.HangfireID },
                    { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName }
                };

            // add common params to task
            taskCommand.Parameters = taskParamsList;
            taskCommand.TaskRequestFlags = taskParameters.TaskRequestFlags;

            // add common params to task undo
            undoTaskCommand.Parameters = undoTaskParamsList;
            // The compensation carries the same request flags as the forward task.
            undoTaskCommand.TaskRequestFlags = taskParameters.TaskRequestFlags;

            // add the tasks to the saga
            sagaBuilder.AddNextTask(taskCommand, undoTaskCommand);

            return sagaBuilder;
        }
    }
}
