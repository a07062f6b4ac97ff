/*
 * Base for all trigger templates; each one exposes its workflow ID as a string.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template;

public interface IWorkflowTriggerTemplate
{
   string WorkflowID { get; }
}
