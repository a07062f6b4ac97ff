using System;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace TELTATRO.Messaging.MTRabbitMQ.Publisher
{
    /// <summary>
    /// <para>
    ///     Owns the SHARED RabbitMQ client connection for the publisher.
    ///     Creating a connection is a REAL dial, so creating one per publish attempt was
    ///     non-scalable; sharing is required.
    /// </para>
    ///
    /// <para>
    ///     The owner holds the SHARED connection; when it is no longer open, the whole shared
    ///     connection is REPLACED (dispose old + create new, serialized so concurrent callers cannot
    ///     thrash).  Channels are created AGAINST THE CURRENT (possibly replaced) connection, so the
    ///     next attempt after a recreate gets a genuinely FRESH channel end to end.
    /// </para>
    ///
    /// <para>
    ///     A lock-free fast path returns a healthy connection; creation is serialized by an async gate.
    /// </para>
    /// </summary>
    internal sealed class RabbitConnectionProvider : IAsyncDisposable
    {
        /// <summary>
        /// One permit: creation, replacement and disposal of the shared connection never overlap.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        // production path
        private readonly ConnectionFactory _factory;

        private readonly Func<Task<IConnection>> _connectionSource;
        /// <summary>
        /// Read without the gate on the fast path. IsOpen is a point-in-time check, so a caller may
        /// receive a connection that closes right afterwards.
        /// </summary>
        private IConnection? _connection;

        public RabbitConnectionProvider(ConnectionFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _connectionSource = () => _factory.CreateConnectionAsync();
        }

        /// <summary>Test seam: supply a connection creator so connection handling can be asserted without a broker.</summary>
        internal RabbitConnectionProvider(Func<Task<IConnection>> connectionFactory)
        {
            _connectionSource = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            // A null _factory marks the test path. GetOrCreateConnectionAsync uses
            // _connectionSource only then and otherwise calls the factory directly, so the
            // cancellation token reaches the dial.
            _factory = null!;
        }

        /// <summary>Returns the shared connection, creating it on first use.</summary>
        public Task<IConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
        {
            // fast path: a healthy shared client connection is reused by every caller concurrently.
            IConnection? current = _connection;
            if (current != null && current.IsOpen)
            {
                return Task.FromResult(current);
            }

            return GetOrCreateConnectionAsync(cancellationToken);
        }

        private async Task<IConnection> GetOrCreateConnectionAsync(CancellationToken cancellationToken)
        {
            // Awaited before the try block, so cancellation while waiting throws without releasing
            // a permit that was never taken.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // re-check under the gate: another caller may have just (re)created it.
                IConnection? current = _connection;
                if (current is not null && current.IsOpen)
                {
                    return current;
                }

                // Dispose a dead connection before replacing it so its TCP socket + reader task are
                // closed, not merely orphaned.
                if (current != null)
                {
                    // Cleared before the new dial, so if creation throws, _connection stays null
                    // and the next caller dials again instead of reusing the dead one.
                    await current.DisposeAsync();
                    _connection = null;
                }

                // creation is serialized under the gate because concurrent callers can race the
                // first create: racing creates would open several TCP connections.
                IConnection created = _factory != null
                                        ? await _factory.CreateConnectionAsync(cancellationToken)
                                        : await _connectionSource();
                _connection = created;

                return created;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        ///     Opens a fresh channel on the shared connection (created if needed), with the client's
        ///     default channel options.
        /// </summary>
        public async Task<IChannel> OpenChannelAsync(CancellationToken cancellationToken = default)
        {
            IConnection connection = await GetConnectionAsync(cancellationToken);

            // Every call opens a new channel; the caller owns it, and the provider keeps no
            // reference to it.
            return await connection.CreateChannelAsync(null, cancellationToken);
        }

        public async ValueTask DisposeAsync()
        {
            // Waits without a token, so disposal follows any in-progress creation and disposes
            // what it produced.
            await _gate.WaitAsync();
            try
            {
                if (_connection != null)
                {
                    await _connection.DisposeAsync();
                    _connection = null;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
