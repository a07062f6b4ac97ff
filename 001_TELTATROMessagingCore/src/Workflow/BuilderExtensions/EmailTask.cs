/*
 * Queues a single Communication-service email task. Its parameter map holds the saga instance ID
 * plus the recipient, sender, subject, content, template, copy lists and attachments taken from
 * EmailTaskParameters, and the builder is returned for chaining.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;

public static class EmailTask
{
    public const string DefaultCommandName = "SendEmail";

    public static SagaBuilder SendEmailTask(this SagaBuilder sagaBuilder, EmailTaskParameters taskParameters)
    {
         // The command name is read from taskParameters.CommandName, so the caller chooses which
         // Communication command handles the email.
         var task = new WorkflowTask(KnownService.Communication,taskParameters.CommandName);
        
        // The same InstanceID value is written under ID, _id and SagaInstanceID. All other values
        // pass through unchanged, so null fields arrive as null entries.
        var parameters = new Dictionary<string, object>()
            {
                {"ID", sagaBuilder.Saga.InstanceID },
                {"_id", sagaBuilder.Saga.InstanceID },
                {"SagaInstanceID", sagaBuilder.Saga.InstanceID},
                {"ToName", taskParameters.ToName},
                {"ToAddress", taskParameters.ToAddress},
                {"Subject", taskParameters.Subject},
                {"Content", taskParameters.Content},
                {"TemplateName", taskParameters.TemplateName},
                {"CCEmails", taskParameters.CCEmails },
                {"BCCEmails", taskParameters.BCCEmails},
                {"FromName", taskParameters.FromName},
                {"FromAddress", taskParameters.FromAddress},
                {"AttachmentsJSON", taskParameters.AttachmentsJSON}
            };

        task.Parameters = parameters;
        sagaBuilder.AddNextTask(
          task);

        return sagaBuilder;
    }
   
}
