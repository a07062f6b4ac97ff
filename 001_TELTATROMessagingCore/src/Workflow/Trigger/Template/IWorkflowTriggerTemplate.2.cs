/*
 * Base contract for trigger templates, exposing only the ID of their workflow.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template
{
    public interface IWorkflowTriggerTemplate
    {
        string WorkflowID { get; }
    }
}
