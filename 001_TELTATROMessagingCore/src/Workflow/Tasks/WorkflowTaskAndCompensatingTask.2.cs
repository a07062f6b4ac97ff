/*
 * Pairs a task with its compensating task. TypeNameHandling.All on both properties records the
 * concrete subclass, so a derived task such as WorkflowCustomCommandTask deserializes back as that
 * type.
 */
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public class WorkflowTaskAndCompensatingTask
    {
        [JsonProperty(TypeNameHandling = TypeNameHandling.All)]
        public WorkflowTask WorkflowTask { get; set; }
        [JsonProperty(TypeNameHandling = TypeNameHandling.All)]
        public WorkflowTask CompensatingTask { get; set; }

        public WorkflowTaskAndCompensatingTask()
        {
        }

        public WorkflowTaskAndCompensatingTask(WorkflowTask workflowTask, WorkflowTask compensatingTask)
        {
            WorkflowTask = workflowTask;
            CompensatingTask = compensatingTask;
        }
    }
}
