/*
 * Reads messages from a queue without locking or removing them and turns each into its
 * deserialized body through AsbIncomingMessage; each call opens its own client and disposes it
 * when the method exits.
 */
using Azure.Messaging.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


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
		await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
		var messageReceiver = client.CreateReceiver(queueName);
		// With an empty queue the peek returns null, which AsbIncomingMessage turns into a null
		// body, so the method returns null.
		var asbMessage = await messageReceiver.PeekMessageAsync();
		var incomingMessage = new AsbIncomingMessage<TMessageBody>(asbMessage);
		await messageReceiver.CloseAsync();
		return incomingMessage.MessageBody;
	}

	public async Task<IEnumerable<TMessageBody>> PeekMessagesInQueue(string queueName, int maxMessageCount)
	{
		await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
		var messageReceiver = client.CreateReceiver(queueName);
		var asbMessages = await messageReceiver.PeekMessagesAsync(maxMessageCount);
		// The array is sized to what was actually returned, which can be fewer than
		// maxMessageCount, and keeps the peeked order.
		var returnMessages = new TMessageBody[asbMessages.Count];
		for (var i = 0; i < asbMessages.Count; i++)
		{
			var asbMessage = asbMessages[i];
			var incomingMessage = new AsbIncomingMessage<TMessageBody>(asbMessage);
			returnMessages[i] = incomingMessage.MessageBody;
		}
		await messageReceiver.CloseAsync();
		return returnMessages;
	}
}
