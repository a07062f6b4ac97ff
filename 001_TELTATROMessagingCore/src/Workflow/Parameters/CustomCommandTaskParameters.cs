/*
 * Holds the name of a custom command, an optional compensating command, optional command
 * parameters and the queue the command is published to. The dictionary overload takes both command
 * names from its caller and reads only the parameters and queue name from the dictionary. It then
 * passes everything to the typed Create, which does the validation.
 */
using TELTATRO.Data.Core.Dictionaries;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class CustomCommandTaskParameters
    {
        public string CommandName { get; private set; }
        public string CompensatingCommandName { get; private set; }
        public IDictionary<string,object> CommandParameters { get; private set; }
        public string PublishToQueueName { get; private set; }

        private CustomCommandTaskParameters()
        { }

        public static CustomCommandTaskParameters Create(
            string commandName,
            string compensatingCommandName,
            string publishToQueueName,
            IDictionary<string,object> commandParameters = null)
        {
            // The two checks differ: the command name only has to be non-empty, so "  " passes,
            // while the queue name must contain a non-whitespace character.
            if(string.IsNullOrEmpty(commandName))
            {
                throw new ArgumentNullException(nameof(CommandName));
            }
            if (string.IsNullOrWhiteSpace(publishToQueueName))
            {
                throw new ArgumentNullException(nameof(PublishToQueueName));
            }

            return new CustomCommandTaskParameters
            {
                CommandName = commandName,
                CompensatingCommandName = compensatingCommandName,
                CommandParameters = commandParameters,
                PublishToQueueName = publishToQueueName
            };
        }

        public static CustomCommandTaskParameters Create(
            IDictionary<string, object> parameters, string commandName,
            string compensatingCommandName)
        {
            // Command parameters are read as a whole object under the "CommandParameters" key.
            var commandParameters = parameters.GetSafeObjectValue<Dictionary<string,object>>(nameof(CommandParameters),false);
            string publishToQueueName = parameters.GetSafeStringValue(nameof(PublishToQueueName));

            return Create(
                commandName,
                compensatingCommandName,
                publishToQueueName,
                commandParameters);
        }
    }
}
