/*
 * Reads queue messages without removing or locking them, opening a fresh client for each call from
 * the configured connection string and passing each peeked message through AsbIncomingMessage to
 * get its deserialized body.
 */
using Azure.Messaging.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.AzureServiceBus;

public class AsbMessagePeeker<TMessageBody> : IMessagePeeker<TMessageBody> where TMessageBody : class
{
    private readonly IServiceBusConfiguration _serviceBusConfiguration;

    public AsbMessagePeeker(IServiceBusConfiguration configuration)
    {
        _serviceBusConfiguration = configuration;
    }


    public async Task<TMessageBody> PeekFirstMessageInQueue(string queueName)
    {
        await using var serviceBusClient = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
        var          messageReceiver  = serviceBusClient.CreateReceiver(queueName);
        // PeekMessageAsync yields null on an empty queue; AsbIncomingMessage then has no body, so
        // the method returns null rather than throwing.
        var          receivedMessage  = await messageReceiver.PeekMessageAsync();
        var          incomingMessage  = new AsbIncomingMessage<TMessageBody>(receivedMessage);
        await messageReceiver.CloseAsync();

        return incomingMessage.MessageBody;
    }

    public async Task<IEnumerable<TMessageBody>> PeekMessagesInQueue(string queueName, int maxMessageCount)
    {
        await using var serviceBusClient = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
        var messageReceiver  = serviceBusClient.CreateReceiver(queueName);

        // Returns up to maxMessageCount messages, and the array is sized to what actually arrived:
        // asking for 10 with 3 queued returns an array of 3, and an empty queue returns an empty
        // array.
        var receivedMessages = await messageReceiver.PeekMessagesAsync(maxMessageCount);
        var returnMessages   = new TMessageBody[receivedMessages.Count];
        for (var i = 0; i < receivedMessages.Count; i++)
        {
            var receivedMessage = receivedMessages[i];
            // A body that fails to deserialize throws here, so CloseAsync below is skipped for
            // that call; disposing the client still closes the receiver with it.
            var incomingMessage = new AsbIncomingMessage<TMessageBody>(receivedMessage);
            returnMessages[i] = incomingMessage.MessageBody;
        }

        await messageReceiver.CloseAsync();

        return returnMessages;
    }
}
