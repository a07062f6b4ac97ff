namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// Who is told about the saga's progress: a tenant (Target is its code) or a user (Target is the user ID).
/// </summary>
public class SagaNotificationTarget
{
    public SagaNotificationTargetType TargetType { get; set; }
    public string Target { get; set; }
}
