/*
 * Reads workflow triggers asynchronously and returns them typed as their shared base.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger
{
    public interface IWorkflowTriggerReader
    {
        Task<IEnumerable<WorkflowTriggerBase>> Read();
    }
}
