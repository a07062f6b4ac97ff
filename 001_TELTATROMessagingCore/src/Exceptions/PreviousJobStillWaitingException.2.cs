/*
 * Exception raised for a job whose earlier invocation is still waiting; the message quotes the job
 * name.
 */
namespace TELTATRO.Messaging.Core.Exceptions
{
    public class PreviousJobStillWaitingException : Exception
    {
        public PreviousJobStillWaitingException(string jobName)
            : base($"A previous invokation of the job '{jobName}' is still in the waiting state.")
        {

        }
    }
}
