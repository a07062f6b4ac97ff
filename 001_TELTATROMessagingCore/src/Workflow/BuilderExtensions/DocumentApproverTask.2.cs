/*
 * Adds document-approver tasks to a SagaBuilder, using values from the saga and the caller. One
 * overload pairs an AssignVerificationCode task with a RevokeVerificationCode compensation. The
 * other adds a single task whose command name the caller chooses.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class DocumentApproverTask
    {
        public const string BuildCommandName = "AssignVerificationCode";        

        public const string RemoveCommandName = "RevokeVerificationCode";
        
        public static SagaBuilder BuildDocumentApproverTask(this SagaBuilder sagaBuilder,
            string codeType,
            string documentURL,
            string postJsonContentBody,
            string documentMimeType)
        {
           
            // The revoke task is registered below as the compensation of the assign task.
            WorkflowTask assignTask = new WorkflowTask(KnownService.DocumentApprover, BuildCommandName);
            WorkflowTask revokeTask = new WorkflowTask(KnownService.DocumentApprover, RemoveCommandName);

            // Here SagaInstanceID holds the ToString() text of InstanceID. The other overload
            // stores the value itself and also adds ID and _id, so the two overloads produce
            // different parameter types for the same key.
            var taskParams = new Dictionary<string, object>()
            {
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID.ToString() }, //the actual unique instance id of the saga being currently executed
                { "TenantCode", sagaBuilder.Saga.TenantCode },
                { "CodeType", codeType },
                { "DocumentURL", documentURL },
                { "POSTJsonContentBody", postJsonContentBody },
                { "DocumentMimeType", documentMimeType }
            };
            // Both tasks are given the same dictionary object, so revoke carries exactly the
            // values that assign was built with.
            assignTask.Parameters = taskParams;
            revokeTask.Parameters = taskParams;

            sagaBuilder.AddNextTask(assignTask, revokeTask);
            return sagaBuilder;
        }


        /// <summary>
        /// TenantCode comes from the saga rather than from taskParameters, so a saga without a
        /// tenant code stores null.
        /// </summary>
        public static SagaBuilder BuildDocumentApproverTask(this SagaBuilder sagaBuilder, DocumentApproverTaskParameters taskParameters)
        {
            // Adds the task under the document-approver service, as the other overload does, but with
            // no compensating task.
            WorkflowTask task = new WorkflowTask(KnownService.DocumentApprover, taskParameters.CommandName);
            var taskParams = new Dictionary<string, object>()
            {
                { "ID", sagaBuilder.Saga.InstanceID },
                { "_id", sagaBuilder.Saga.InstanceID },
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID },
                { "TenantCode", sagaBuilder.Saga.TenantCode },
                { "CodeType", taskParameters.CodeType },
                { "DocumentURL", taskParameters.DocumentURL },
                { "POSTJsonContentBody", taskParameters.POSTJsonContentBody },
                { "DocumentMimeType", taskParameters.DocumentMimeType }
            };
            task.Parameters = taskParams;
            
            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }
    }
}
