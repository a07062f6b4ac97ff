namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// Progress reported by a scheduled job's saga through <see cref="IProgress{T}"/>.
/// </summary>
public class SagaProgress
{
}
