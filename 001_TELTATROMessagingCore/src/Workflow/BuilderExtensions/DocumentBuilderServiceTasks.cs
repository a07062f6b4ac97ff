namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Parameters;
    using ServiceBus.Configuration;
    using Tasks;

	/// <summary>
	/// Extension methods that add document-builder build and publish steps to a saga, each paired
	/// with the command that undoes it.
	/// </summary>
	public static class DocumentBuilderServiceTasks
	{
        public const string BuildCommandName = "BuildDocument";
        public const string RemoveCommandName = "RemoveDocument";

        public const string PublishCommandName = "PublishDocument";
        public const string UnpublishCommandName = "UnpublishDocument";

        /// <summary>
        /// Add a 'build document' task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        /// <param name="templateName">The template name.</param>
        /// <param name="group">The group classifier to use when adding the document.</param>
        /// <param name="getRecordURL">The Web API url used by the worker.</param>
        /// <param name="getRecordAccessKey">The optional api-key request header value to send with get record payload request.</param>
        /// <param name="mergeFieldValues">The collection of key/value pairs to inject into the document template string.</param>
        [Obsolete("Use AddBuildDocumentTask() instead")]
        public static SagaBuilder BuildDocumentTask(this SagaBuilder sagaBuilder, string templateName, string group, string getRecordURL = null, string getRecordAccessKey = null, IDictionary<string, string> mergeFieldValues = null)
        {
            // Forwards to the newer method, so MergeType falls to its "Html" default.
            return sagaBuilder.AddBuildDocumentTask(templateName, group, getRecordURL, getRecordAccessKey, mergeFieldValues);
        }

        /// <summary>
        /// Always pairs BuildDocument with RemoveDocument. Only this overload sends MergeType.
        /// </summary>
        public static SagaBuilder AddBuildDocumentTask(this SagaBuilder sagaBuilder, string templateName, string group, string getRecordURL = null, string getRecordAccessKey = null, IDictionary<string, string> mergeFieldValues = null, string mergeType = "Html")
        {
            var task = new WorkflowTask(KnownService.DocumentBuilder, BuildCommandName);

            var undoTask = new WorkflowTask(KnownService.DocumentBuilder, RemoveCommandName);

            // Null becomes an empty dictionary so the parameter serializes as "{}" rather than
            // "null".
            if (mergeFieldValues == null)
            {
                mergeFieldValues = new Dictionary<string, string>();
            }
            // Merge values travel as a JSON string, not a nested object, e.g. {"Amount":"10"} is
            // sent as the text "{\"Amount\":\"10\"}".
            string mergeFieldValuesJson = JsonConvert.SerializeObject(mergeFieldValues);

            // define params
            var parameterList = new Dictionary<string, dynamic>
            {
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                { "TemplateName", templateName },
                { "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() },
                { "Group", group },
                { "GetRecordURL", getRecordURL },
                { "GetRecordAccessKey", getRecordAccessKey },
                { "MergeFieldValues", mergeFieldValuesJson },
                { "MergeType", mergeType },
            };
            // add common params to task
            task.Parameters = parameterList;
            // Both tasks share one dictionary, so the removal task carries the same
            // GetRecordAccessKey and merge values as the build.
            undoTask.Parameters = parameterList;

            sagaBuilder.AddNextTask(task, undoTask);

            return sagaBuilder;
        }

        /// <summary>
        /// Add a 'build document' task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        /// <param name="taskParameters">
        ///   The task parameters object.
        ///   N.B. MergeFieldValuesJson must be JSON serialized, or one
        ///   record of that JSON serialized with the 'TemplateName'
        /// </param>
        [Obsolete("Use AddBuildDocumentTask() instead")]
        public static SagaBuilder BuildDocumentTask(this SagaBuilder sagaBuilder, DocumentBuilderTaskParameters taskParameters)
        {
            // Forwards unchanged to the parameters-object overload.
            return sagaBuilder.AddBuildDocumentTask(taskParameters);
        }

		public static SagaBuilder AddBuildDocumentTask(this SagaBuilder sagaBuilder, DocumentBuilderTaskParameters taskParameters)
		{
			// The command name comes from the parameters, and MergeFieldValuesJson is passed as
			// given, not serialized here. No MergeType key is sent.
			var task = new WorkflowTask(KnownService.DocumentBuilder, taskParameters.CommandName);

			//Notice we are including the identifer for the sagaBuilde.Saga i.e. JobInstanceID "_id", "ID" and "SagaInstanceID" in our tasks.

			// define params
			var parameterList = new Dictionary<string, dynamic>
			{
				{ "ID", sagaBuilder.Saga.InstanceID },
				{ "_id", sagaBuilder.Saga.InstanceID },
				{ "SagaInstanceID", sagaBuilder.Saga.InstanceID },
				{ "TemplateName", taskParameters.TemplateName },
				{ "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() },
				{ "Group", taskParameters.Group },
				{ "GetRecordURL", taskParameters.GetRecordURL },
				{ "GetRecordAccessKey", taskParameters.GetRecordAccessKey },
				{ "MergeFieldValues", taskParameters.MergeFieldValuesJson }
			};

			// add common params to task
			task.Parameters = parameterList;

			// No compensation, so a rollback will not remove a document built by this step.
			sagaBuilder.AddNextTask(task, null);

			return sagaBuilder;
		}

        /// <summary>
        /// Add a 'publish document' task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        public static SagaBuilder AddPublishDocument(this SagaBuilder sagaBuilder)
        {
            // Publish and unpublish carry only the saga instance and the tenant, and both tasks
            // share that dictionary.
            var task = new WorkflowTask(KnownService.DocumentBuilder, PublishCommandName);

            var undoTask = new WorkflowTask(KnownService.DocumentBuilder, UnpublishCommandName);

            // define params
            var parameterList = new Dictionary<string, dynamic>
            {
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                { "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() }
            };
            // add common params to task
            task.Parameters = parameterList;
            undoTask.Parameters = parameterList;

            sagaBuilder.AddNextTask(task, undoTask);

            return sagaBuilder;
        }

        /// <summary>
        /// Add a 'publish document' task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        [Obsolete("Use AddPublishDocument() instead")]
        public static SagaBuilder PublishDocument(this SagaBuilder sagaBuilder)
        {
            return sagaBuilder.AddPublishDocument();
        }
    }
}
