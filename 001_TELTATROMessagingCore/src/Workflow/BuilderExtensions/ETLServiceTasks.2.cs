/*
 * Adds an ETL runner step to a saga as a pair of blocking tasks, one that runs a job and one that
 * compensates it. One parameter dictionary is serialized to JSON twice, and only JobName changes
 * between the two copies. Both tasks use the same request and response queues, which default to
 * the ETL runner's routing-slip inbox and outbox. The builder is returned for chaining.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class ETLServiceTasks
    {
        public const string DefaultCommandName = "RunBlockingTask";
        public const string DefaultCompensatingCommandName = "RevertBlockingTask";

        public static SagaBuilder AddETLTask(
            this SagaBuilder sagaBuilder, 
            ETLTaskParameters parameters,
            string publishToQueueNameOverride,
            string responseFromQueueNameOverride)
        {
            // For ETLRunner this gives "etlrunner".
            var queueNamePrefix = KnownService.ETLRunner.ToString().ToLower();

            // JobInstanceID and CorrelationID both carry the saga instance ID.
            var commandParameters = new Dictionary<string, object?>
                                        {
                                            { "SagaName", sagaBuilder.Saga.SagaName },
                                            { "HangfireID", sagaBuilder.Saga.HangfireID },
                                            { "NotificationSagaName",  sagaBuilder.Saga.NotificationSagaName },
                                            { "JobInstanceID", sagaBuilder.Saga.InstanceID },
                                            { "TenantCode", sagaBuilder.Saga.TenantCode },
                                            { "DataStoreName", parameters.DataStoreName },
                                            { "DeleteRecordsFirstBeforeInsert", parameters.DeleteRecordsFirstBeforeInsert },
                                            { "StartOffsetDays", parameters.StartOffsetDays },
                                            { "EndOffsetDays", parameters.EndOffsetDays },
                                            { "SecondaryDataStoreName", parameters.SecondaryDataStoreName },
                                            { "CorrelationID", sagaBuilder.Saga.InstanceID },
                                            { "JobArgs", parameters.JobArgs },
                                            { "JobName", parameters.JobName }
            };

            // This must be serialized before JobName is replaced below. That way the first string
            // keeps the run job's name and the second string gets the compensating job's name.
            var serializedCommandParameters = JsonConvert.SerializeObject(commandParameters);

            commandParameters["JobName"] = parameters.CompensatingJobName;
            var serializedCompensatingCommandParameters = JsonConvert.SerializeObject(commandParameters);

            // When an override is null, the names fall back to "etlrunner-rs-inbox" and
            // "etlrunner-rs-outbox". These are the same names a routing-slip queue configuration
            // for ETLRunner produces.
            var publishToQueueName = publishToQueueNameOverride ?? $"{queueNamePrefix}-rs-inbox";
            var responseFromQueueName = responseFromQueueNameOverride ?? $"{queueNamePrefix}-rs-outbox";

            // Only the run task carries the start, success and failure notification messages; the
            // compensating task has none.
            var etlTask = new WorkflowBlockingTask(DefaultCommandName, publishToQueueName, responseFromQueueName, serializedCommandParameters)
            {
                NotificationMessageOnStart = parameters.NotificationMessageOnStart,
                NotificationMessageOnSuccess = parameters.NotificationMessageOnSuccess,
                NotificationMessageOnFailure = parameters.NotificationMessageOnFailure
            };

            var etlCompensatingTask = new WorkflowBlockingTask(DefaultCompensatingCommandName, publishToQueueName, responseFromQueueName, serializedCompensatingCommandParameters);

            sagaBuilder.AddNextTask(etlTask, etlCompensatingTask);

            return sagaBuilder;
        }

    }
}
