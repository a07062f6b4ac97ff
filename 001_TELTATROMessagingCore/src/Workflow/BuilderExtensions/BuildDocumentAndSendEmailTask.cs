/*
 * Appends one Communication-service task that lets a saga build a document and email it as a
 * single step. The caller's parameters are copied into a BuildAndSendEmail model, flattened with
 * ToDictionary(false) into the task's parameter map, and queued with AddNextTask. The same builder
 * is returned so calls can be chained.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using TELTATRO.Messaging.Core.Workflow.Tasks;
using Newtonsoft.Json;

public static class BuildDocumentAndSendEmailTask
{
    public const string DefaultCommandName = "BuildDocumentAndSendEmail";

    public static SagaBuilder AddBuildDocumentAndSendEmailTask(
        this SagaBuilder sagaBuilder,
        BuildDocumentAndSendEmailTaskParameters buildDocumentAndSendEmailTaskParameters)

        {
        // Only these four fields are copied, so anything else on the incoming parameters object
        // never reaches the task.
        var model = new BuildAndSendEmail()
        {
            DocumentParametersSource = buildDocumentAndSendEmailTaskParameters.DocumentParametersSource,
            EmailParametersSource = buildDocumentAndSendEmailTaskParameters.EmailParametersSource,
            ID = buildDocumentAndSendEmailTaskParameters.ID,
            TenantCode = buildDocumentAndSendEmailTaskParameters.TenantCode,
        };


        var task = new WorkflowTask(KnownService.Communication,DefaultCommandName);

        task.Parameters = model.ToDictionary(false);


        sagaBuilder.AddNextTask(
            task);

      

        return sagaBuilder;
    }
} 
