/*
 * Settings for one saga task: the known service that handles it, its command and compensating
 * command names, and the queue names. Parameters is a free-form dictionary that strategies such as
 * AddBuildDocumentAndSendEmailTask hand to a parameters Create.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Configuration
{
    public class SagaTaskConfiguration
    {
        public KnownService ServiceName { get; set; }
      
        public string CommandName { get; set; }

        
        public string CompensatingCommandName { get; set; }

     
        public Dictionary<string, object> Parameters { get; set; }

        public string PublishToQueueName { get; set; }

     
        public string ResponseFromQueueName { get; set; }
    }
}
