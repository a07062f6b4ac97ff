/*
 * A workflow task that its constructor assigns to the ProcessManager service. It carries the queue
 * to publish to, the queue to take the response from, and a raw message body.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public class WorkflowBlockingTask : WorkflowTask
    {
        public string PublishToQueueName { get; set; }
        public string ResponseFromQueueName { get; set; }
        public string MessageBody { get; set; }

        public WorkflowBlockingTask(string commandName, string publishToQueueName, string responseFromQueueName, string messageBody) 
            : base(KnownService.ProcessManager, commandName)
        {
            PublishToQueueName = publishToQueueName;
            ResponseFromQueueName = responseFromQueueName;
            MessageBody = messageBody;
        }
    }
}
