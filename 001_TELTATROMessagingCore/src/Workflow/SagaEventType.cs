namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
///    What happened inside a saga task, as written in the self-describing payload and later re-read to answer
///    "what happens inside this process?". A task's own results carry no event type; the saga event tags it, and the
///    saga-event records deserialize as these.
/// </summary>
public enum SagaEventType
{
   /// <summary>
   /// Stored events deserialize back to these values, so renaming or reordering members can misread
   /// older records.
   /// </summary>
   TaskCompletedSuccessfully,
   TaskCompletedWithFailure,
   Information,
}
