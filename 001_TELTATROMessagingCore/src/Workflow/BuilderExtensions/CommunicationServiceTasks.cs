/*
 * Extension methods that append Communication-service tasks to a SagaBuilder and return the same
 * builder, so calls can be chained. Each method builds one WorkflowTask, fills its Parameters
 * dictionary from the given parameter object and hands it to AddNextTask with no compensating
 * task. The email and SMS senders stamp the saga's InstanceID into the parameters, while the
 * build-document variants pass on only what their model holds.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions
{
    public static class CommunicationServiceTasks
    {
        /// <summary>
        /// The Obsolete attribute has error set to true, so any call site fails to compile; the
        /// body only forwards to AddSendEmailTask.
        /// </summary>
        [Obsolete("Use AddSendEmailTask() instead", true)]
        public static SagaBuilder SendEmailTask(this SagaBuilder sagaBuilder, EmailTaskParameters taskParameters)
        {
            return AddSendEmailTask(sagaBuilder, taskParameters);
        }

        /// <summary>
        /// The command name comes from the parameters rather than being fixed; AddEmailTask
        /// supplies SendEmail when a configuration names none.
        /// </summary>
        public static SagaBuilder AddSendEmailTask(this SagaBuilder sagaBuilder, EmailTaskParameters taskParameters)
        {
            WorkflowTask task = new WorkflowTask(KnownService.Communication, taskParameters.CommandName);
            // The saga's InstanceID is written under three keys: ID, _id and SagaInstanceID. The
            // keys must stay distinct, because a collection initializer calls Add, which throws on
            // a duplicate key. Null fields are stored as null values, not left out.
            var taskParams = new Dictionary<string, object>()
            {
                { "ID", sagaBuilder.Saga.InstanceID },
                { "_id", sagaBuilder.Saga.InstanceID },
                { "SagaInstanceID", sagaBuilder.Saga.InstanceID },
                { "ToName", taskParameters.ToName },
                { "ToAddress", taskParameters.ToAddress },
                { "Subject", taskParameters.Subject },
                { "Content", taskParameters.Content },
                { "TemplateName", taskParameters.TemplateName },
                { "CCEmails", taskParameters.CCEmails },
                { "BCCEmails", taskParameters.BCCEmails },
                { "FromName", taskParameters.FromName },
                { "FromAddress", taskParameters.FromAddress },
                { "AttachmentsJSON", taskParameters.AttachmentsJSON },
                { "EmailServerUsername", taskParameters.EmailServerUsername },
                { "EncryptedEmailServerPassword", taskParameters.EncryptedEmailServerPassword },
                { "EncryptedEmailServerPasswordVector", taskParameters.EncryptedEmailServerPasswordVector },
            };
            task.Parameters = taskParams;

            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }

        /// <summary>
        /// Copies only four fields into a BuildAndSendEmail model and sends it under the fixed
        /// command BuildDocumentAndSendEmail. Unlike AddSendEmailTask, it adds no saga instance ID,
        /// so ID is whatever the caller supplied.
        /// </summary>
        public static SagaBuilder AddBuildDocumentAndSendEmailTask(this SagaBuilder sagaBuilder, BuildDocumentAndSendEmailTaskParameters buildDocumentAndSendEmailTaskParameters)
        {
            var buildAndSendEmail = new BuildAndSendEmail()
            {
                DocumentParametersSource = buildDocumentAndSendEmailTaskParameters.DocumentParametersSource,
                EmailParametersSource = buildDocumentAndSendEmailTaskParameters.EmailParametersSource,
                ID = buildDocumentAndSendEmailTaskParameters.ID,                
                TenantCode = buildDocumentAndSendEmailTaskParameters.TenantCode
            };

            WorkflowTask task = new WorkflowTask(KnownService.Communication, "BuildDocumentAndSendEmail");
            task.Parameters = buildAndSendEmail.ToDictionary(false);
            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }

        /// <summary>
        /// Takes the model as it is and converts it straight to the task's parameters under the
        /// fixed command BuildDocumentAndSendSMS.
        /// </summary>
        public static SagaBuilder AddBuildDocumentAndSendSMSTask(this SagaBuilder sagaBuilder, BuildAndSendSMS buildAndSendSMS)
        {            
            WorkflowTask task = new WorkflowTask(KnownService.Communication, "BuildDocumentAndSendSMS");
            task.Parameters = buildAndSendSMS.ToDictionary(false);           
            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }

        public static SagaBuilder AddSendSMSTask(this SagaBuilder sagaBuilder, SMSTaskParameters smsTaskParameters)
        {
            WorkflowTask task = new WorkflowTask(KnownService.Communication, "SendSMS");
            var taskParams = smsTaskParameters.ToDictionary(false);
            // Indexer assignment overwrites any ID, _id or SagaInstanceID entries that
            // ToDictionary produced, so the saga's InstanceID wins over any ID the SMS parameters
            // carried.
            taskParams["ID"] = sagaBuilder.Saga.InstanceID;
            taskParams["_id"] = sagaBuilder.Saga.InstanceID;
            taskParams["SagaInstanceID"] = sagaBuilder.Saga.InstanceID;
            task.Parameters = taskParams;
            sagaBuilder.AddNextTask(task);
            return sagaBuilder;
        }
    }
}
