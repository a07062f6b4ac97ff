using Newtonsoft.Json;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// One workflow instance: its ordered tasks, each with the task that undoes it, and what has happened so far.
/// Travels as a bus message body and is persisted as JSON, so everything it needs is a serialized property.
/// </summary>
public class Saga
{
    public Guid InstanceID { get; set; } = Guid.NewGuid();
    public string SagaName { get; set; }
    public string TenantCode { get; set; }
    public string Tags { get; set; }
    public string CreatedBy { get; set; }
    public string HangfireID { get; set; }

    /// <summary>
    /// The name shown in the header of the saga's user notifications.
    /// </summary>
    public string NotificationSagaName { get; set; }

    public DateTime DateCreated { get; set; } = DateTime.UtcNow;
    public SagaNotificationTarget NotificationTarget { get; set; }
    public bool NotifySagaExecutionCoordinatorWhenStateChanges { get; set; }

    /// <summary>
    /// False once a task failed and the saga runs its compensating tasks.
    /// </summary>
    public bool IsOnSuccessTrack { get; set; } = true;

    public List<WorkflowTaskAndCompensatingTask> Tasks { get; set; } = new();
    public List<SagaEvent> Events { get; set; } = new();

    [JsonIgnore]
    public int TaskCount => Tasks.Count;
    [JsonIgnore]
    public int DoneTaskCount => Tasks.Count(t => t.WorkflowTask.WasCompleted);
    [JsonIgnore]
    public int PendingTaskCount => TaskCount - DoneTaskCount;

    /// <summary>
    /// On the success track the first task not completed; on the compensating track the compensating task of
    /// the latest successful task that is not yet undone. Null when nothing is left to run.
    /// </summary>
    [JsonIgnore]
    public WorkflowTask CurrentTask => IsOnSuccessTrack
        ? Tasks.FirstOrDefault(t => !t.WorkflowTask.WasCompleted)?.WorkflowTask
        : Tasks.LastOrDefault(t => t.WorkflowTask.WasSuccessful && t.CompensatingTask is { WasCompleted: false })?.CompensatingTask;
}

/// <summary>
/// Something that happened inside a saga task, tagged with its <see cref="SagaEventType"/>.
/// </summary>
public class SagaEvent
{
    public SagaEventType EventType { get; set; }
    public int TaskNumber { get; set; }
    public string Message { get; set; }
    public DateTime DateCreated { get; set; } = DateTime.UtcNow;
}
