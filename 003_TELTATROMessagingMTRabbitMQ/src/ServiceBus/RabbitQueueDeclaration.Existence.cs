using System;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace TELTATRO.Messaging.MTRabbitMQ.ServiceBus
{
    internal partial class RabbitQueueDeclaration
    {
        /// <summary>
        /// Runs the passive check on the given channel and hands it back when the entity exists. When the
        /// broker answers 404 it has closed that channel, so a fresh channel is opened on the connection,
        /// the create step runs on it, and the fresh channel is handed back, or disposed when the create step throws.
        /// </summary>
        private static async Task<IChannel> EnsureExists(
            IConnection connection,
            IChannel channel,
            Func<IChannel, Task> check,
            Func<IChannel, Task> create,
            CancellationToken cancellationToken)
        {
            try
            {
                await check(channel);
                return channel;
            }
            catch (OperationInterruptedException exception) when (exception.ShutdownReason?.ReplyCode == NotFound)
            {
                await channel.DisposeAsync();
                IChannel freshChannel = await connection.CreateChannelAsync(cancellationToken: cancellationToken);
                try
                {
                    await create(freshChannel);
                }
                catch
                {
                    await freshChannel.DisposeAsync();
                    throw;
                }
                return freshChannel;
            }
        }
    }
}
