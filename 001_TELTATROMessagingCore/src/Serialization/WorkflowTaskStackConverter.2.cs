/*
 * Closes the generic stack converter over a stack of WorkflowTask; it adds no behaviour.
 */
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Serialization
{
    public class WorkflowTaskStackConverter : StackConverter<Stack<WorkflowTask>, WorkflowTask>
    {
    }
}
