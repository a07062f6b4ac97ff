/*
 * Carries a command name and a free-form, dynamically typed parameter dictionary.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    using System.Collections.Generic;

    public class CommandMessage
    {
        public string CommandName { get; set; }

        public IDictionary<string, dynamic> CommandParameters { get; set; }
    }
}
