namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// A created-only record of a saga blocked while waiting on a watched outbox; DateCreated is when the block started.
/// </summary>
public class BlockedSaga
{
    public Guid ID { get; set; }
    public Guid SagaInstanceID { get; set; }
    public string OutboxName { get; set; }
    public DateTime DateCreated { get; set; }
}
