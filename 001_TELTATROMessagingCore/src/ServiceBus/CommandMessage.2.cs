/*
 * Command message holding a command name and a map of named parameters; either may be null.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    public class CommandMessage
    {
        public string? CommandName { get; set; }
        public IDictionary<string, object?>? CommandParameters { get; set; }
    }
}
