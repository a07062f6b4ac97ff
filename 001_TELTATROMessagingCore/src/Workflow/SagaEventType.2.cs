/*
 * Kinds of saga event: a task succeeding, a task failing, or plain information.
 */
namespace TELTATRO.Messaging.Core.Workflow
{
    public enum SagaEventType
    {
        TaskCompletedSuccessfully,
        TaskCompletedWithFailure,
        Information
    }
}
