namespace TELTATRO.Messaging.Core.Workflow.Trigger;

/// <summary>
/// The base of every kind of workflow trigger that <see cref="IWorkflowTriggerReader"/> yields.
/// </summary>
public abstract class WorkflowTriggerBase
{
}
