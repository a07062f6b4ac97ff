/*
 * Queues an ETL job for the ETLRunner service as a blocking task paired with a compensating
 * blocking task. One parameter dictionary, built from the saga and the caller's ETLTaskParameters,
 * is serialized twice into JSON message bodies: once with the job name and once with the
 * compensating job name. Both tasks use the same publish and response queues.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System;
using System.Collections.Generic;

public static class ETLTask
{
    public const string DefaultCommandName = "RunBlockingTask"; 
    
    public const string DefaultCompensatingCommandName = "RevertBlockingTask";

    public static SagaBuilder AddETLTask(
        this SagaBuilder sagaBuilder,
       ETLTaskParameters parameters,
       string? publishToQueueNameOverride,
       string? responseFromQueueNameOverride)
    {
        // Default queue names are built from the enum member's name in lower case. For a member
        // named ETLRunner, the defaults become "etlrunner-rs-inbox" and "etlrunner-rs-outbox".
        var etlRunnerService = KnownService.ETLRunner.ToString().ToLower();

        var etlJobParameters = new Dictionary<string, object>()
            {
                {"SagaName", sagaBuilder.Saga.SagaName},
                {"HangfireID", sagaBuilder.Saga.HangfireID},
                {"NotificationSagaName", sagaBuilder.Saga.NotificationSagaName},
                {"JobInstanceID", sagaBuilder.Saga.InstanceID},
                {"TenantCode", sagaBuilder.Saga.TenantCode},
                {"DataStoreName", parameters.DataStoreName},
                {"DeleteRecordsFirstBeforeInsert", parameters.DeleteRecordsFirstBeforeInsert},
                {"StartOffsetDays", parameters.StartOffsetDays},
                {"EndOffsetDays", parameters.EndOffsetDays},
                {"SecondaryDataStoreName", parameters.SecondaryDataStoreName},
                {"CorrelationID", sagaBuilder.Saga.InstanceID},
                {"JobArgs", parameters.JobArgs},
                {"JobName", parameters.JobName}
                }; 

        // Serialization must happen before JobName is overwritten below, otherwise both bodies
        // would carry the compensating job name.
        var messageBody = JsonConvert.SerializeObject(etlJobParameters);

        etlJobParameters[ "JobName" ] = parameters.CompensatingJobName;

        var compensatingMessageBody = JsonConvert.SerializeObject(etlJobParameters);

        // Only null falls back to the default, so an empty-string override is used as given.
        var etlRunnerPublishQueue = publishToQueueNameOverride ?? etlRunnerService + "-rs-inbox";

        var etlRunnerResponseQueue = responseFromQueueNameOverride ?? etlRunnerService + "-rs-outbox";

        // The start, success and failure notification messages are set on the forward task only;
        // the compensating task is built without them.
        var task = new WorkflowBlockingTask(
            DefaultCommandName,
            etlRunnerPublishQueue,
            etlRunnerResponseQueue,
            messageBody)
        {
            NotificationMessageOnStart = parameters.NotificationMessageOnStart,
            NotificationMessageOnSuccess = parameters.NotificationMessageOnSuccess,
            NotificationMessageOnFailure = parameters.NotificationMessageOnFailure
        }; 

        var compensatingTask = new WorkflowBlockingTask(
           DefaultCompensatingCommandName,
           etlRunnerPublishQueue,
           etlRunnerResponseQueue,
           compensatingMessageBody);

        sagaBuilder.AddNextTask(
            task,
            compensatingTask);

        return sagaBuilder; 
    }
}
