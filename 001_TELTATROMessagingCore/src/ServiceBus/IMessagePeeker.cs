using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.ServiceBus;

/// <summary>
/// Implemented instances are class objects capable of reading messages from service bus queues (read, not receive).
/// </summary>
/// <typeparam name="TMessageBody"></typeparam>
public interface IMessagePeeker<TMessageBody>
{
   /// <summary>
   /// Peeks the front message without trying to remove it.
   /// </summary>
   /// <param name="queueName">The Azure Service Bus queue name</param>
   /// <returns></returns>
   Task<TMessageBody> PeekFirstMessageInQueue(string queueName);

   /// <summary>
   /// Like the single peek, this leaves messages in the queue; maxMessageCount caps how many are
   /// returned.
   /// </summary>
   Task<IEnumerable<TMessageBody>> PeekMessagesInQueue(string queueName, int maxMessageCount);
}
