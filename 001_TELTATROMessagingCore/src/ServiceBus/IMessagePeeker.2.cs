/*
 * Contract for peeking at messages in a named queue: either the first message, or up to
 * maxMessageCount of them.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IMessagePeeker<TMessageBody>
    {
        Task<TMessageBody> PeekFirstMessageInQueue(string queueName);
        Task<IEnumerable<TMessageBody>> PeekMessagesInQueue(string queueName, int maxMessageCount);
    }
}
