using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using RabbitMQ.Client;

namespace TELTATRO.Messaging.MTRabbitMQ.ServiceBus
{
    /// <summary>
    /// INFRASTRUCTURE-as-code interim declaration (everything still declares here).
    /// Centralises exchange/queue topology declaration for RabbitMQ: a queue may not have been created
    /// in the current virtual-host, so this checks if the queue needs to be declared before sending
    /// messages to it (to trap bugs where a queue is missing on the broker when a message arrives to be
    /// sent to it, at least in the case of an app not running queue declarations).
    /// </summary>
    internal partial class RabbitQueueDeclaration
    {
        /// <summary>
        /// AMQP reply code 404 (not-found), which the broker returns when a passive declare names
        /// an exchange or queue that does not exist.
        /// </summary>
        private const ushort NotFound = 404;
        /// <summary>
        /// For queue 'orders' the dead-letter pair is 'orders.dlx' and 'orders.dlq'. Changing
        /// either suffix points new declarations at a fresh pair and leaves messages already parked
        /// under the old names where they are.
        /// </summary>
        private const string DeadLetterExchangeSuffix = ".dlx";
        private const string DeadLetterQueueSuffix = ".dlq";

        /// <summary>
        /// The 'x-queue-type' argument for the configured queue type; null for ServerDefault.
        /// </summary>
        private readonly IDictionary<string, object>? _queueArguments;
        
        /// <summary>
        /// '/' is the broker's root virtual host name.
        /// </summary>
        internal const string RootVirtualHost = "/";

        // null = queueType ServerDefault => declare a PLAIN durable queue
        // CRITICAL: arguments concerning TTL, max-length, etc. could cause the declare to FAIL (message loss).
        internal RabbitQueueDeclaration(RabbitQueueType queueType)
        {
            // ServerDefault leaves the arguments null, so no x-queue-type is sent and the broker's
            // default applies; every type other than Quorum sends 'classic'.
            if (queueType != RabbitQueueType.ServerDefault)
            {
                // The broker fixes x-queue-type at creation and rejects a later declare of the
                // same queue with a different value.
                _queueArguments = new Dictionary<string, object>
                                      {
                                          ["x-queue-type"] = queueType == RabbitQueueType.Quorum ? "quorum" : "classic"
                                      };
            }
        }

        internal static RabbitQueueDeclaration For(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration)
        {
            return new RabbitQueueDeclaration(QueueTypeOf(rabbitServiceBusConfiguration));
        }

        internal static RabbitQueueType QueueTypeOf(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration)
        {
            // Only RabbitServiceBusConfiguration carries a queue type; any other implementation,
            // or no value, gives ServerDefault.
            RabbitServiceBusConfiguration? rabbitConfiguration = rabbitServiceBusConfiguration as RabbitServiceBusConfiguration;
            return rabbitConfiguration?.QueueType ?? RabbitQueueType.ServerDefault;
        }

        /// <summary>
        /// <para>
        ///     The AMQP virtual-host NAME is the VirtualHost with its
        ///     leading '/' removed ('fcm' for RabbitVirtualHost='/fcm'); an empty or root value =
        ///     '/' (the server's root vhost).  Publisher ConnectionFactory.VirtualHost expects exactly
        ///     this de-slashed name.
        /// </para>
        /// </summary>
        internal static string VirtualHostOf(IRabbitServiceBusConfiguration rabbitServiceBusConfiguration)
        {
            // Any implementation other than RabbitServiceBusConfiguration, or a blank value, gives
            // the root vhost.
            string? virtualHost = (rabbitServiceBusConfiguration as RabbitServiceBusConfiguration)?.VirtualHost;

            if (string.IsNullOrWhiteSpace(virtualHost))
            {
                return RootVirtualHost;
            }

            // Trims, then strips every leading '/': ' /fcm ' and '//fcm' both give 'fcm', while
            // '/' alone trims to empty and falls back to root. A trailing '/' is kept.
            string virtualHostName = virtualHost.Trim().TrimStart('/');
            return virtualHostName.Length == 0 ? RootVirtualHost : virtualHostName;
        }

        /// <summary>The DEAD-LETTER exchange of a logical CHANNEL (= queue name): '{channel}.dlx'.</summary>
        internal static string DeadLetterExchangeName(string queueName)
        {
            return queueName + DeadLetterExchangeSuffix;
        }

        /// <summary>The DEAD-LETTER queue of a CHANNEL: '{channel}.dlq'.</summary>
        internal static string DeadLetterQueueName(string queueName)
        {
            return queueName + DeadLetterQueueSuffix;
        }

        /// <summary>
        /// <para>
        ///     Every main queue has the SAME arguments (one place): the configured quorum/classic
        ///     type + a dead-letter back to the channel's exchange ('{queueName}.dlx') with the
        ///     queue name as the dead-letter routing key.
        /// </para>
        /// <para>
        ///     Dead-lettered messages are PARKED in '{queueName}.dlq' for a (delayed) redrive instead
        ///     of dead-ending - NOTHING trims it: trimming a client backlog would silently destroy
        ///     un-redriven messages.
        /// </para>
        /// </summary>
        internal IDictionary<string, object> MainQueueArguments(string queueName)
        {
            // A copy, so the per-queue dead-letter keys never reach the shared _queueArguments,
            // which the dead-letter queue declare uses as-is.
            Dictionary<string, object> arguments = _queueArguments == null
                                                       ? new Dictionary<string, object>()
                                                       : new Dictionary<string, object>(_queueArguments);
            // For queue 'orders' this routes dead letters to exchange 'orders.dlx' with key
            // 'orders', the key the dead-letter queue is bound with.
            arguments["x-dead-letter-exchange"] = DeadLetterExchangeName(queueName);          // (e.g. 'mbg.dataio.wa.data.kyc.individualprofile.in.dlx')
            arguments["x-dead-letter-routing-key"] = queueName;                               // (e.g. 'mbg.dataio.wa.data.kyc.individualprofile.in')

            return arguments;
        }

        
        /// <summary>Idempotent passive existence check; when the exchange is absent, it is
        /// declared durable.</summary>
        internal async Task<IChannel> EnsureExchange(
            IConnection connection,
            IChannel channel,
            string exchangeName,
            string exchangeType = "direct",
            CancellationToken cancellationToken = default)
        {
            // durable exchange: survives a broker restart so bindings are not silently lost
            return await EnsureExists(
                                    connection,
                                    channel,
                                    checkChannel => checkChannel.ExchangeDeclarePassiveAsync(exchangeName, cancellationToken),
                                    createChannel => createChannel.ExchangeDeclareAsync(
                                                                            exchangeName,
                                                                            exchangeType,
                                                                            durable: true,
                                                                            autoDelete: false,
                                                                            arguments: null,
                                                                            passive: false,
                                                                            noWait: false,
                                                                            cancellationToken: cancellationToken),
                                    cancellationToken);
        }

        /// <summary>Idempotent passive existence check; when the queue is absent, the queue is
        /// declared with its dead-letter exchange and queue; declaring an existing queue with
        /// identical settings is a no-op.</summary>
        internal async Task<IChannel> EnsureQueue(
            IConnection connection,
            IChannel channel,
            string queueName,
            CancellationToken cancellationToken = default)
        {
            // A passive declare that finds nothing closes its channel, so callers go on with the
            // returned channel, not the one passed in.
            return await EnsureExists(
                                    connection,
                                    channel,
                                    checkChannel => checkChannel.QueueDeclarePassiveAsync(queueName, cancellationToken),
                                    createChannel => DeclareQueueWithDeadLetter(createChannel, queueName, cancellationToken),
                                    cancellationToken);
        }

        /// <summary>
        /// Dead letter exchange + dead letter queue (with the configured queue type) bound by the queue
        /// name, then the main queue with <see cref="MainQueueArguments"/>.
        /// </summary>
        private async Task DeclareQueueWithDeadLetter(IChannel channel, string queueName, CancellationToken cancellationToken)
        {
            // The dead-letter exchange and queue are declared before the main queue, so the main
            // queue never exists without its dead-letter target; a message dead-lettered to a
            // missing exchange would be dropped.
            string deadLetterExchangeName = DeadLetterExchangeName(queueName);
            string deadLetterQueueName = DeadLetterQueueName(queueName);

            // the dead-letter queue carries the same queue-TYPE arguments as the main queue;
            // untyped ('ServerDefault') keeps the plain dead-letter pair.
            await channel.ExchangeDeclareAsync(
                                        deadLetterExchangeName,
                                        "direct",
                                        durable: true,
                                        autoDelete: false,
                                        arguments: null,
                                        passive: false,
                                        noWait: false,
                                        cancellationToken: cancellationToken);

            // Declared with the type arguments only and no dead-letter arguments, so messages stop
            // here rather than being dead-lettered again.
            await channel.QueueDeclareAsync(
                                    deadLetterQueueName,
                                    durable: true,
                                    exclusive: false,
                                    autoDelete: false,
                                    arguments: _queueArguments,
                                    passive: false,
                                    noWait: false,
                                    cancellationToken: cancellationToken);

            // The binding key must equal the main queue's x-dead-letter-routing-key; on a direct
            // exchange any other key leaves dead letters unroutable, and they are dropped.
            await channel.QueueBindAsync(
                                    deadLetterQueueName,
                                    deadLetterExchangeName,
                                    routingKey: queueName,   // original routing-key preserved via the main queue's x-dead-letter-routing-key
                                    arguments: null,
                                    noWait: false,
                                    cancellationToken: cancellationToken);


            // NO x-max-length on the MAIN queue either.
            await channel.QueueDeclareAsync(
                                    queueName,
                                    durable: true,
                                    exclusive: false,
                                    autoDelete: false,
                                    arguments: MainQueueArguments(queueName),
                                    passive: false,
                                    noWait: false,
                                    cancellationToken: cancellationToken);
        }
    }
}
