using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    /// <summary>
    /// This allows processes to be run (and waited on) that are not compatible within the confines
    /// of this workflow framework.
    /// It publishes a message to specified 'PublishToQueue' and then waits to receive a message from
    /// the specified 'ResponseFromQueue'.
    /// When it receives such a message it 'compensates back' into the workflow by sending another message
    /// to a new compensating queue which already exists within the workflow framework
    /// </summary>
    public class WorkflowBlockingTask : WorkflowTask
    {
        /// <summary>
        /// Both queue names are needed for the publish-then-wait round trip described above.
        /// </summary>
        public string PublishToQueueName { get; set; }
        public string ResponseFromQueueName { get; set; }

        public string MessageBody { get; set; }

        /// <summary>
        /// Always handled by ProcessManager. The queue names and message body are stored as given,
        /// without checks.
        /// </summary>
        public WorkflowBlockingTask(string commandName, string publishToQueueName, string responseFromQueueName, string messageBody)
            : base(KnownService.ProcessManager, commandName)
        {
            this.PublishToQueueName = publishToQueueName;
            this.ResponseFromQueueName = responseFromQueueName;
            this.MessageBody = messageBody;
        }
    }
}
