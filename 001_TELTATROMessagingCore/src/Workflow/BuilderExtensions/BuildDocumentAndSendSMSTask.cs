/*
 * Queues a single Communication-service task named BuildDocumentAndSendSMS, whose parameters come
 * straight from the caller's BuildAndSendSMS model through ToDictionary(false), then returns the
 * builder for chaining.
 */
namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using TELTATRO.Messaging.Core.Workflow.Tasks;

public static class BuildDocumentAndSendSMSTask
{

    public static SagaBuilder AddBuildDocumentAndSendSMSTask(
        this SagaBuilder sagaBuilder,
        BuildAndSendSMS buildAndSendSMS)

    {



        // The command name is a literal here rather than a constant, so it must be kept in step
        // with the receiving service by hand.
        var task = new WorkflowTask(KnownService.Communication, "BuildDocumentAndSendSMS");

        task.Parameters = buildAndSendSMS.ToDictionary(false); 

        sagaBuilder.AddNextTask(
            task);



        return sagaBuilder;
    }
}
