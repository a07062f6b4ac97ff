using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::RabbitMQ.Client;
using global::RabbitMQ.Client.Events;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// How failed deliveries are counted between attempts.
    /// </summary>
    internal static class RabbitRedelivery
    {
        internal const String RetryCountHeader = "x-retry-count";

        internal static int AttemptNumber(BasicDeliverEventArgs delivery)
        {
            // Header values can arrive as integers, or as the number written as UTF-8 bytes or
            // text. Any other type falls through to the Redelivered flag.
            if (delivery.BasicProperties?.Headers is { } headers && headers.TryGetValue(RetryCountHeader, out var count) && count != null)
            {
                if (count is Int32 int32) return int32;
                if (count is Int64 int64) return (Int32)int64;
                if (count is Byte[] bytes && Int32.TryParse(Encoding.UTF8.GetString(bytes), out var fromBytes)) return fromBytes;
                if (count is String text && Int32.TryParse(text, out var fromText)) return fromText;
            }

            // Without a usable header, a broker redelivery counts as one attempt already made.
            return delivery.Redelivered ? 1 : 0;
        }

        /// <summary>
        /// Publishes a fresh copy of the message with the next attempt number, and removes the old one.
        /// The old one cannot be sent straight back: done that way it would go on the same connection,
        /// and the consumer there would be handed it again on the spot.
        /// </summary>
        internal static async Task<Boolean> RetryOrDeadLetter(IChannel channel, BasicDeliverEventArgs delivery, String queueName, Int32 maxDeliveryAttempts, CancellationToken cancellationToken)
        {
            // With a limit of 3, the first failure gives 1 and the message is republished, header
            // 1 gives 2 and it is republished again, and header 2 gives 3 and it is rejected. That
            // makes three deliveries in all.
            var attemptNumber = AttemptNumber(delivery) + 1;

            // Math.Max raises a limit of zero or less to 1, so the first failure rejects the
            // message at once, without requeueing it.
            if (attemptNumber >= Math.Max(1, maxDeliveryAttempts))
            {
                await channel.BasicNackAsync(delivery.DeliveryTag, multiple: false, requeue: false, cancellationToken: cancellationToken);

                return true;
            }

            // The message is persistent; the copy is persistent too, or it would not survive
            // the broker going down while it waits.
            var properties = new BasicProperties(delivery.BasicProperties)
            {
                Persistent = true,
                Headers = new Dictionary<String, Object>(delivery.BasicProperties?.Headers ?? new Dictionary<String, Object>())
                {
                    [RetryCountHeader] = attemptNumber
                }
            };

            // The default exchange with the queue name as routing key sends the copy straight to
            // this queue, past the application's exchange and binding.
            await channel.BasicPublishAsync(String.Empty, queueName, mandatory: false, properties, delivery.Body, cancellationToken);
            // Acknowledged only after the publish; if the publish throws, the original stays
            // unacknowledged and the broker redelivers it.
            await channel.BasicAckAsync(delivery.DeliveryTag, multiple: false, cancellationToken: cancellationToken);

            return false;
        }
    }
}
