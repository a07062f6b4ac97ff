/*
 * States a workflow task can be in: pending, in progress, success or failure.
 */
namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public enum WorkflowTaskStatus
    {
        Pending,
        InProgress,
        Success,
        Failure,
    }
}
