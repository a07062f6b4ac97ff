namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    using System.Collections.Generic;
    using Parameters;
    using ServiceBus.Configuration;
    using Tasks;

    /// <summary>
    /// The first overload pairs assign with revoke. The second uses the caller's command name and
    /// adds no compensation.
    /// </summary>
    public static class DocumentApproverTask
    {
        public const string BuildCommandName = "AssignVerificationCode";
        public const string RemoveCommandName = "RevokeVerificationCode";

        /// <summary>
        /// Add an Document Approver document task
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        /// <param name="codeType">Any document related 'code' for tracking / referencing e.g. 'policy holder'</param>
        /// <param name="documentURL">The Web API url used by the worker.</param>
        /// <param name="postJsonContentBody">The POST request object body payload JSON</param>
        /// <param name="documentMimeType">The document mime type of the requested resulting document</param>
        public static SagaBuilder BuildDocumentApproverTask(this SagaBuilder sagaBuilder,
                                                             string codeType,
                                                             string documentURL,
                                                             string postJsonContentBody,
                                                             string documentMimeType)
        {
            var task = new WorkflowTask(KnownService.DocumentApprover, BuildCommandName);

            var undoTask = new WorkflowTask(KnownService.DocumentApprover, RemoveCommandName);

            // define params
            var parameterList = new Dictionary<string, dynamic>
            {
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() },
                { "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() },
                { "CodeType", codeType },
                { "DocumentURL", documentURL },
                { "POSTJsonContentBody", postJsonContentBody },
                { "DocumentMimeType", documentMimeType }
            };
            // add common params to task
            task.Parameters = parameterList;
            // Both tasks hold the same dictionary instance, so a later change to one task's
            // parameters shows in the other.
            undoTask.Parameters = parameterList;

            // add to saga, 'Verification Code' document task
            sagaBuilder.AddNextTask(task, undoTask);

            return sagaBuilder;
        }

        /// <summary>
        ///   Add a document approver task to the saga
        /// </summary>
        /// <param name="sagaBuilder">The saga builder instance.</param>
        /// <param name="taskParameters">The task parameters object.</param>
        public static SagaBuilder BuildDocumentApproverTask(this SagaBuilder sagaBuilder, DocumentApproverTaskParameters taskParameters)
        {
            // Unlike the overload above, InstanceID is stored as is rather than through
            // ToString(), so its serialized form follows its own type. No undo task is added here.
            var task = new WorkflowTask(KnownService.DocumentApprover, taskParameters.CommandName);

			//Notice we are including the identifer for the sagaBuilde.Saga i.e. JobInstanceID "_id", "ID" and "SagaInstanceID" in our tasks.

			// define params
			var parameterList = new Dictionary<string, dynamic>
			{
				{ "ID", sagaBuilder.Saga.InstanceID },
				{ "_id", sagaBuilder.Saga.InstanceID },
				{ "SagaInstanceID", sagaBuilder.Saga.InstanceID },
				{ "TenantCode", sagaBuilder.Saga.TenantCode?.Trim() },
				{ "CodeType", taskParameters.CodeType },
                { "DocumentURL", taskParameters.DocumentURL },
				{ "POSTJsonContentBody", taskParameters.POSTJsonContentBody },
				{ "DocumentMimeType", taskParameters.DocumentMimeType }
			};

			// add common params to task
			task.Parameters = parameterList;

            // add to saga, 'Verification Code' document task
            sagaBuilder.AddNextTask(task, null);

            return sagaBuilder;
        }
    }
}
