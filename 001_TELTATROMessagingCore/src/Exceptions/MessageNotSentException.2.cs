/*
 * Exception for a failed send. Its message combines the target service name, the enqueue
 * response's message and the message of the response's exception. The response must carry a
 * non-null Exception, because that exception's Message is read directly.
 */
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.Core.Exceptions
{
    public class MessageNotSentException : Exception
    {
        public MessageNotSentException(EnqueueTaskResponse response, string targetServiceName)
            : base($"ERROR sending message to service '{targetServiceName}'.  Response was: {response.Message}.  {response.Exception!.Message}")
        {

        }
    }
}
