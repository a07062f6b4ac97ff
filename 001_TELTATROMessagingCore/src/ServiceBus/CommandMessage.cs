namespace TELTATRO.Messaging.Core.ServiceBus
{
    using System.Collections.Generic;

    public class CommandMessage
    {
        public string CommandName { get; set; }

        public IDictionary<string, dynamic> CommandParameters { get; set; }
    }
}
