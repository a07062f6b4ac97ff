namespace TELTATRO.Messaging.Core.Workflow;

/// <summary>
/// The outcome of publishing a message: whether it was sent, what the publisher said, and the failure if any.
/// </summary>
public class EnqueueTaskResponse
{
    public bool WasSuccessful { get; set; }
    public string Message { get; set; }
    public Exception Exception { get; set; }
}
