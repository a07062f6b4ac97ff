namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using ServiceBus.Configuration;
    using Tasks;
    using Parameters;

    /// <summary>
    /// Adds blocking ETL runner steps whose request and compensation share queues and differ only
    /// by job name.
    /// </summary>
    public static class ETLServiceTasks
    {
        public const string DefaultCommandName = "RunBlockingTask";
        public const string DefaultCompensatingCommandName = "RevertBlockingTask";

        /// <summary>
        /// Add an ETL task to a workflow.
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance</param>
        /// <param name="parameters">The task parameters object.</param>
        /// <param name="publishToQueueNameOverride">OPTIONAL - override - send the message containing either the sagaStep or compensatingSagaStep to this queue.</param>
        /// <param name="responseFromQueueNameOverride">OPTIONAL - override - expect the response from the worker on this queue</param>
        public static SagaBuilder AddETLTask(this SagaBuilder sagaBuilder, ETLTaskParameters parameters, string publishToQueueNameOverride, string responseFromQueueNameOverride)
        {
            // The queue names derive from this, e.g. KnownService.ETLRunner gives
            // "etlrunner-rs-inbox" and "etlrunner-rs-outbox" unless overridden.
            var etlKS = KnownService.ETLRunner.ToString().ToLower();
            // define params
            var parameterList = new Dictionary<string, dynamic>
                {
                    { "SagaName", sagaBuilder.Saga.SagaName },
                    { "HangfireID", sagaBuilder.Saga.HangfireID },
                    { "NotificationSagaName", sagaBuilder.Saga.NotificationSagaName },
                    { "JobInstanceID", sagaBuilder.Saga.InstanceID },
                    { "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() }
                };

            parameterList.Add("DataStoreName", parameters.DataStoreName);
            parameterList.Add("DeleteRecordsFirstBeforeInsert", parameters.DeleteRecordsFirstBeforeInsert);
            parameterList.Add("StartOffsetDays", parameters.StartOffsetDays);
            parameterList.Add("EndOffsetDays", parameters.EndOffsetDays);
            parameterList.Add("SecondaryDataStoreName", parameters.SecondaryDataStoreName);
            parameterList.Add("CorrelationID", sagaBuilder.Saga.InstanceID);
            parameterList.Add("JobArgs", parameters.JobArgs);
            parameterList.Add("JobName", parameters.JobName);
            // Serialized before JobName is swapped. The string is a snapshot, so the change below
            // does not reach the forward task.
            var taskParamsJson = JsonConvert.SerializeObject(parameterList);

            // JobName is the only difference between forward and compensation. A null
            // CompensatingJobName serializes as null.
            parameterList["JobName"] = parameters.CompensatingJobName;
            var undoTaskParamsJson = JsonConvert.SerializeObject(parameterList);

            // build names of the message and 'reply from' queue based in principle that all handling happens in the name's format: <service-name>-rs-inbox | <service-name>-rs-outbox
            var serverMessageQueueName = publishToQueueNameOverride ?? etlKS + "-rs-inbox";
            // Each override falls back on its own, so one queue can be overridden while the other
            // keeps the default.
            var serverMessageReplyFromQueueName = responseFromQueueNameOverride ?? etlKS + "-rs-outbox";

            // create a 'first task' object to use in the task step
            var taskCommand = new WorkflowBlockingTask(
                DefaultCommandName,
                serverMessageQueueName,
                serverMessageReplyFromQueueName,
                taskParamsJson)
            {
                NotificationMessageOnStart = parameters.NotificationMessageOnStart,
                NotificationMessageOnSuccess = parameters.NotificationMessageOnSuccess,
                NotificationMessageOnFailure = parameters.NotificationMessageOnFailure
            };

            // create a returnToStart task, including the publish service queue and its reply to queue
            var returnToStartTask = new WorkflowBlockingTask(DefaultCompensatingCommandName, serverMessageQueueName, serverMessageReplyFromQueueName, undoTaskParamsJson);

            // add the tasks to the saga
            sagaBuilder.AddNextTask(taskCommand, returnToStartTask);

            return sagaBuilder;
        }
    }
}
