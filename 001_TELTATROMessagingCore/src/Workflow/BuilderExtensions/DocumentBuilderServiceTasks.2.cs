/*
 * SagaBuilder extension methods that append document builder steps to a saga. Each method creates
 * a WorkflowTask for the DocumentBuilder service. That task gets a command name and parameters
 * taken from the saga, namely the instance ID and tenant code, along with the caller's inputs. The
 * method then hands it to AddNextTask, with or without a compensating task, and returns the same
 * builder so calls can chain. The obsolete names only forward to their Add replacements.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class DocumentBuilderServiceTasks
    {
        /// <summary>
        /// Command names sent to the document builder. Build is paired with Remove as its
        /// compensation, and Publish with Unpublish.
        /// </summary>
        public const string BuildCommandName = "BuildDocument";
        public const string RemoveCommandName = "RemoveDocument";
        public const string PublishCommandName = "PublishDocument";
        public const string UnpublishCommandName = "UnpublishDocument";

        [Obsolete("Use AddBuildDocumentTask() instead")]
        public static SagaBuilder BuildDocumentTask(
            this SagaBuilder sagaBuilder,
            string templateName,
            string group,
            string? getRecordURL = null, 
            string? getRecordAccessKey = null,
            IDictionary<string, string>? mergeFieldValues = null)
        {
            return AddBuildDocumentTask(sagaBuilder, templateName, group, getRecordURL, getRecordAccessKey, mergeFieldValues);
        }

        /// <summary>
        /// Adds a build step whose compensation is a RemoveDocument task, and both tasks get the
        /// same parameter values. The merge field values are sent as one JSON string, not as
        /// separate entries.
        /// </summary>
        public static SagaBuilder AddBuildDocumentTask(
        this SagaBuilder sagaBuilder, 
        string templateName,
        string group,
        string? getRecordURL = null, 
        string? getRecordAccessKey = null,
        IDictionary<string, string>? mergeFieldValues = null)
        {
            var whenCompletedTask = new WorkflowTask(
                KnownService.DocumentBuilder,
                BuildCommandName);

            var compensateTask = new WorkflowTask(
                KnownService.DocumentBuilder,
                RemoveCommandName);

            // A null map becomes an empty dictionary, so the parameter holds "{}" instead of
            // "null".
            if(mergeFieldValues == null)
            {
                mergeFieldValues = new Dictionary<string, string>();
            }
            var mergeFieldValuesJson = Newtonsoft.Json.JsonConvert.SerializeObject(mergeFieldValues);

            // Here the instance ID is sent as a string. A missing record URL or access key is
            // stored as a null value.
            var commandParameters = new Dictionary<string, object>
                                        {
                                            {"SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString()},
                                            { "TemplateName", templateName },
                                            { "TenantCode", sagaBuilder.Saga.TenantCode },
                                            { "Group", group},
                                            { "GetRecordURL", getRecordURL},
                                            { "GetRecordAccessKey", getRecordAccessKey},
                                            { "MergeFieldValues", mergeFieldValuesJson},

            };

            whenCompletedTask.Parameters = commandParameters;
            compensateTask.Parameters = commandParameters;

            sagaBuilder.AddNextTask(
                whenCompletedTask,
                compensateTask);

            return sagaBuilder;
        }

        [Obsolete("Use AddBuildDocumentTask() instead")]
        public static SagaBuilder BuildDocumentTask(this SagaBuilder sagaBuilder, DocumentBuilderTaskParameters taskParameters)
        {
            return AddBuildDocumentTask(sagaBuilder, taskParameters);
        }


        /// <summary>
        /// Adds a build step from a parameters object. The command name comes from the parameters,
        /// and no compensating task is added. The instance ID is stored as a Guid under three keys
        /// (ID, _id and SagaInstanceID), whereas the other overload uses a single string. The merge
        /// field values arrive already as JSON.
        /// </summary>
        public static SagaBuilder AddBuildDocumentTask(this SagaBuilder sagaBuilder, DocumentBuilderTaskParameters taskParameters)
        {
            var whenCompletedTask = new WorkflowTask(
                KnownService.DocumentBuilder,
                taskParameters.CommandName);
            var commandParameters = new Dictionary<string, object>
                                        {
                                            { "ID", sagaBuilder.Saga.InstanceID},
                                            { "_id", sagaBuilder.Saga.InstanceID},
                                            { "SagaInstanceID", sagaBuilder.Saga.InstanceID},
                                            { "TemplateName", taskParameters.TemplateName },
                                            { "TenantCode", sagaBuilder.Saga.TenantCode },
                                            { "Group", taskParameters.Group},
                                            { "GetRecordURL", taskParameters.GetRecordURL!},
                                            { "GetRecordAccessKey", taskParameters.GetRecordAccessKey! },
                                            { "MergeFieldValues", taskParameters.MergeFieldValuesJson}
            };
            whenCompletedTask.Parameters = commandParameters;

            sagaBuilder.AddNextTask(
                whenCompletedTask,
                null);

            return sagaBuilder;
        }

        /// <summary>
        /// Adds a publish step paired with an unpublish compensation. It carries only the instance
        /// ID as a string and the tenant code.
        /// </summary>
        public static SagaBuilder AddPublishDocument(this SagaBuilder sagaBuilder)
        {
            var whenCompletedTask = new WorkflowTask(
                KnownService.DocumentBuilder,
                PublishCommandName);

            var compensateTask = new WorkflowTask(
                KnownService.DocumentBuilder,
                UnpublishCommandName);

            var commandParameters = new Dictionary<string, object>
                                        {
                                            { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                                            { "TenantCode", sagaBuilder.Saga.TenantCode }
                                        };

            whenCompletedTask.Parameters = commandParameters;
            compensateTask.Parameters = commandParameters;

            sagaBuilder.AddNextTask(
                whenCompletedTask,
                compensateTask);

            return sagaBuilder;
        }

        [Obsolete("Use AddPublishDocument() instead")]
        public static SagaBuilder PublishDocument(this SagaBuilder sagaBuilder)
        {
            return AddPublishDocument(sagaBuilder);
        }
    }
}
