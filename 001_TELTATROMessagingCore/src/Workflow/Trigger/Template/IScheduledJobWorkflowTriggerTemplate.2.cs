/*
 * Trigger template run as a scheduled job. It takes optional parameters, an optional saga progress
 * reporter and a cancellation token.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template
{
    public interface IScheduledJobWorkflowTriggerTemplate : IWorkflowTriggerTemplate
    {
        Task ExecuteAsync(IDictionary<string, object?>? parameters = null, IProgress<SagaProgress>? progress = null, CancellationToken cancellationToken = default);
    }
}
