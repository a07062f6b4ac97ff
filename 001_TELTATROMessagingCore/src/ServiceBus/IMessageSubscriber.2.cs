/*
 * Contract for receiving from a channel. It registers an async handler for incoming messages,
 * starts and stops processing under a cancellation token, and closes.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IMessageSubscriber<TMessageBody>
    {
	    void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler);
		Task StartProcessing(CancellationToken cancellationToken);
		Task StopProcessing(CancellationToken cancellationToken);
        Task Close();
        string MessageExchangeSubscribersChannelName { get; }
    }
}
