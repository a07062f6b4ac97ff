/*
 * Contract for sending message bodies to the publisher's channel. It can send one body, a list of
 * bodies, or one body scheduled for a UTC time, and each call returns an EnqueueTaskResponse. By
 * default, serialization embeds .NET type names for all values.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.Core.ServiceBus
{
	public interface IMessagePublisher<TMessageBody>
	{
        Task<EnqueueTaskResponse> EnqueueMessage(
            TMessageBody messageBody,
			TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All
		);

        Task<EnqueueTaskResponse> EnqueueMessage(
			IList<TMessageBody> messageBodies,
			TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All
		);

        Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc,
			TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        /// <summary>
        /// The channel that this publisher sends to.
        /// </summary>
        string MessageExchangePublishersChannelName { get; }
    }
}
