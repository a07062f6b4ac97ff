/*
 * A workflow task for the Custom service that publishes to a named queue; its command parameters
 * become the base class's CommandObject.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public class WorkflowCustomCommandTask : WorkflowTask
    {
        public string PublishToQueueName { get;  }

        public WorkflowCustomCommandTask(string commandName, IDictionary<string, object> commandParameters, string publishToQueueName)
            : base(KnownService.Custom, commandName)
        {
            PublishToQueueName = publishToQueueName;
            if (commandParameters != null)
            {
                // TypeNameHandling.All writes .NET type names into the JSON so that values can be
                // deserialized back to their types. Null parameters leave CommandObject unset.
                CommandObject = JObject.FromObject(commandParameters, new JsonSerializer { TypeNameHandling = TypeNameHandling.All });
            }
        }
    }
}
