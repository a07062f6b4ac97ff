/*
 * Binds the generic stack converter to Stack<WorkflowTask>, with its order-preserving round trip.
 */
namespace TELTATRO.Messaging.Core.Serialization
{
    using Workflow.Tasks;

    public class WorkflowTaskStackConverter : StackConverter<System.Collections.Generic.Stack<WorkflowTask>, WorkflowTask>
    {
    }
}
