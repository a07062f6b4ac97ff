namespace TELTATRO.Messaging.Core.Serialization
{
    using Workflow.Tasks;

    public class WorkflowTaskStackConverter : StackConverter<System.Collections.Generic.Stack<WorkflowTask>, WorkflowTask>
    {
    }
}
