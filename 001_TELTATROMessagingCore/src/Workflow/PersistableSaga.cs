namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// The saga table's row: the saga itself, stored as JSON, with the stamps the repositories query on.
/// </summary>
public class PersistableSaga
{
    public Guid ID { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
    public Saga Saga { get; set; }
}
