/*
 * Builds a message ID from a saga's current task, track and event count, so equal saga state and
 * schedule give equal IDs.
 */
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.Core.Workflow;

public static class SagaMessageID
{
  public static string For(Saga saga, DateTime? scheduledEnqueueTimeUtc = null)
  {
    if (saga == null) throw new ArgumentNullException(nameof(saga));

    WorkflowTask? task = saga.CurrentTask;
    int taskNumber = task?.TaskNumber ?? 0;
    string track = saga.IsOnSuccessTrack ? "s" : "c";
    // Without a current task, the number is 0 and the stage is Done.
    string stage = task?.Status.ToString() ?? "Done";

    string id = $"{saga.InstanceID:N}.{taskNumber}{track}.{stage}.{saga.Events.Count}";
    // The ticks keep IDs apart for different schedule times.
    return scheduledEnqueueTimeUtc.HasValue ? $"{id}.{scheduledEnqueueTimeUtc.Value.Ticks}" : id;
  }
}
