/*
 * Adds DocumentBuilder-service steps to a saga: building a document from a template, and
 * publishing the saga's document. Each method fills a parameter dictionary from the saga's
 * instance ID and tenant code and from the caller's arguments, attaches it to one or two
 * WorkflowTask objects, and queues them with AddNextTask. The string-argument overload and
 * PublishDocument queue a paired second task (RemoveDocument or UnpublishDocument) alongside the
 * main one. The parameter-object overload queues the build task alone.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

public static class DocumentTask
{
    public const string BuildCommandName = "BuildDocument";

    public const string RemoveCommandName = "RemoveDocument";
   
    public const string PublishCommandName = "PublishDocument";

    public const string UnpublishCommandName = "UnpublishDocument";
    
    public static SagaBuilder BuildDocumentTask(
        this SagaBuilder sagaBuilder, 
        string templateName, 
        string group,
        string? getRecordURL = null,
        string? getRecordAccessKey = null,
        IDictionary<string,string>? mergeFieldValues = null)
    {

        var buildTask = new WorkflowTask(KnownService.DocumentBuilder, BuildCommandName);

        var removeTask = new WorkflowTask(KnownService.DocumentBuilder,RemoveCommandName); 

        // A null map is replaced by an empty one, so the serialized MergeFieldValues is "{}"
        // rather than the JSON literal null.
        if (mergeFieldValues == null)
        {
            mergeFieldValues = new Dictionary<string, string>();
        }

        var mergeFieldValuesJson = JsonConvert.SerializeObject(mergeFieldValues);

        // The instance ID is sent as a string here. A null GetRecordURL or GetRecordAccessKey is
        // stored as a null entry rather than left out.
        var buildParameters = new Dictionary<string, object>()
            {
                {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
                {"TemplateName", templateName},
                {"TenantCode", sagaBuilder.Saga.TenantCode},
                {"Group", group },
                {"GetRecordURL", getRecordURL },
                {"GetRecordAccessKey", getRecordAccessKey },
                {"MergeFieldValues", mergeFieldValuesJson },
            }; 

        buildTask.Parameters = buildParameters;

        // Both tasks share this one dictionary instance, so the remove task receives exactly the
        // build inputs, and a later change to either task's parameter contents shows up in the
        // other.
        removeTask.Parameters = buildParameters;

        sagaBuilder.AddNextTask(
            buildTask,
            removeTask);

        return sagaBuilder;
    }

    public static SagaBuilder BuildDocumentTask(
       this SagaBuilder sagaBuilder,
        DocumentBuilderTaskParameters taskParameters
        )
    {
       
        // Unlike the string-argument overload, this one reads the command name from the parameters
        // object and takes merge fields already serialized. It sends the raw InstanceID under ID,
        // _id and SagaInstanceID.
        var buildTask = new WorkflowTask(KnownService.DocumentBuilder, taskParameters.CommandName);
        
        var buildParameters = new Dictionary<string, object>()
            {
                {"ID", sagaBuilder.Saga.InstanceID },
                {"_id", sagaBuilder.Saga.InstanceID },
                {"SagaInstanceID", sagaBuilder.Saga.InstanceID},
                {"TemplateName", taskParameters.TemplateName},
                {"TenantCode", sagaBuilder.Saga.TenantCode},
                {"Group", taskParameters.Group },
                {"GetRecordURL", taskParameters.GetRecordURL },
                {"GetRecordAccessKey", taskParameters.GetRecordAccessKey },
                {"MergeFieldValues", taskParameters.MergeFieldValuesJson },
            };

        buildTask.Parameters = buildParameters;
        sagaBuilder.AddNextTask(
          buildTask);
        return sagaBuilder;
    }

    public static SagaBuilder PublishDocument(
        this SagaBuilder sagaBuilder
        )
    {
        var publishTask = new WorkflowTask(KnownService.DocumentBuilder, PublishCommandName);

        var unpublishTask = new WorkflowTask(KnownService.DocumentBuilder, UnpublishCommandName);

        var publishParameters = new Dictionary<string, object>()
            {
                {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
                {"TenantCode", sagaBuilder.Saga.TenantCode},
            };

        publishTask.Parameters = publishParameters;

        unpublishTask.Parameters = publishParameters;

        sagaBuilder.AddNextTask(
            publishTask,
            unpublishTask);

        return sagaBuilder;
    }

   

}
