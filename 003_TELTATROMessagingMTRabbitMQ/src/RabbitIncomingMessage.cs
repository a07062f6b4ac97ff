using System.Text;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.MTRabbitMQ.Subscriber;
using global::RabbitMQ.Client.Events;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.MTRabbitMQ
{
    public class RabbitIncomingMessage<TMessageBody> : IIncomingMessage<TMessageBody> where TMessageBody : class
    {
        public TMessageBody MessageBody { get; }

        public string SerializedMessageBody { get; }

        public ulong SequenceNumber { get;  }

        public bool Redelivered { get; }

        /// <summary>
        /// Deserialize an incoming RabbitMQ msg into an incoming object of MessageBody
        /// </summary>
        /// <param name="basicDeliverEventArgs">incoming RabbitMQ message</param>
        /// <exception cref="JsonException">JSON body will not deserialize into an object of type MessageBody</exception>
        public RabbitIncomingMessage(BasicDeliverEventArgs basicDeliverEventArgs)
        {
            // The raw text is kept next to the object, so the body can still be read if
            // deserializing it throws.
            SerializedMessageBody = Encoding.UTF8.GetString(basicDeliverEventArgs.Body.ToArray());
            MessageBody = JsonConvert.DeserializeObject<TMessageBody>(SerializedMessageBody);

            // A delivery tag is only valid on the channel it came in on, so this number identifies
            // the message only there.
            SequenceNumber = basicDeliverEventArgs.DeliveryTag;
            // A message republished for a retry carries its attempt number in a header rather than
            // the Redelivered flag, so both are checked.
            Redelivered = basicDeliverEventArgs.Redelivered || RabbitRedelivery.AttemptNumber( basicDeliverEventArgs ) > 0;
        }
    }
}
