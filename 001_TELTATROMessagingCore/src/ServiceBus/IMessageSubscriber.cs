using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.ServiceBus;

public interface IMessageSubscriber<TMessageBody>
{
   /// <summary>
   /// Each received message is passed to this handler as an IIncomingMessage of the body type.
   /// </summary>
   void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler);

   Task StartProcessing(CancellationToken cancellationToken);
   Task StopProcessing(CancellationToken cancellationToken);
   Task Close();

   /// <summary>
   /// The queue name for queues.  The subscription name for topics.
   /// </summary>
   string MessageExchangeSubscribersChannelName { get; }
}
