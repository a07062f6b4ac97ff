/*
 * Immutable inputs for a process-manager task: the task and compensating task names, a queue to
 * publish to, a queue for the response, a message body and request flags. The dictionary overload
 * reads the strings by key, parses the flags from their string form, and forwards everything to
 * the typed Create for validation.
 */
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class ProcessManagerTaskParameters
    {
        private ProcessManagerTaskParameters()
        {
        }

        public string TaskName { get; private set; }
        public string CompensatingTaskName { get; private set; }
        public string PublishToQueueName { get; private set; }
        public string MessageBody { get; private set; }
        public TaskRequestFlags TaskRequestFlags { get; private set; }
        public string ResponseFromQueueName { get; private set; }



        public static ProcessManagerTaskParameters Create(string taskName, string compensatingTaskName,
            string publishToQueueName,
            string responseFromQueueName, string messageBody, TaskRequestFlags taskRequestFlags)
        {
            // The task name, the publish queue and the response queue are all required; the
            // compensating name and the message body may be null.
            if (string.IsNullOrEmpty(taskName))
                throw new ArgumentNullException("TaskName");

            if (string.IsNullOrEmpty(publishToQueueName))
                throw new ArgumentNullException("PublishToQueueName");

            if (string.IsNullOrEmpty(responseFromQueueName))
                throw new ArgumentNullException("ResponseFromQueueName");


            return new ProcessManagerTaskParameters
            {
                TaskName = taskName,
                CompensatingTaskName = compensatingTaskName,
                PublishToQueueName = publishToQueueName,
                ResponseFromQueueName = responseFromQueueName,
                MessageBody = messageBody,
                TaskRequestFlags = taskRequestFlags
            };
        }

        public static ProcessManagerTaskParameters Create(IDictionary<string, object> parameters)
        {
            var taskName = parameters.GetSafeStringValue("TaskName");
            var compensatingTaskName = parameters.GetSafeStringValue("CompensatingTaskName");
            var publishToQueueName = parameters.GetSafeStringValue("PublishToQueueName");
            var responseFromQueueName = parameters.GetSafeStringValue("ResponseFromQueueName");
            var messageBody = parameters.GetSafeStringValue("MessageBody");

            // The TryParse result is ignored. A missing or unrecognized string leaves
            // taskRequestFlags at its zero value, which is passed on instead of raising an error.
            // A numeric string such as "2" is also accepted by Enum.TryParse.
            Enum.TryParse(parameters.GetSafeStringValue("TaskRequestFlags"), out TaskRequestFlags taskRequestFlags);

            return Create(taskName, compensatingTaskName, publishToQueueName, responseFromQueueName, messageBody,
                taskRequestFlags);
        }
    }
}
