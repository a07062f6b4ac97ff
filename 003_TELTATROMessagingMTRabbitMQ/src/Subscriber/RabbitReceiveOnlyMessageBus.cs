using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.MTRabbitMQ.ServiceBus;
using global::RabbitMQ.Client;
using global::RabbitMQ.Client.Events;
using global::RabbitMQ.Client.Exceptions;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// Connects to a RabbitMQ queue and consumes messages from it. Keeps reconnecting from the time
    /// Start() is called until Stop() is called.
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    internal class RabbitReceiveOnlyMessageBus<TMessage> : IAsyncDisposable
        where TMessage : class
    {
        /// <summary>
        /// The reconnect wait starts here and doubles after each failed attempt, up to
        /// MaxReconnectDelay: 1 s, 2 s, 4 s, 8 s...
        /// </summary>
        private static readonly TimeSpan FirstReconnectDelay = TimeSpan.FromSeconds( 1 );
        private static readonly TimeSpan WatchdogRetryGap = TimeSpan.FromSeconds( 1 );
        /// <summary>
        /// Bounds each close and each dispose, so a broker that does not answer holds up a
        /// reconnect or Stop for at most 10 s per step.
        /// </summary>
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds( 10 );

        // Lets a test hand out connections of its own.
        internal static Func<ConnectionFactory, CancellationToken, Task<IConnection>> _connectionFactoryOverride;

        private readonly RabbitSubscriptionSettings _settings;
        private readonly Func<IIncomingMessage<TMessage>, Task> _handler;
        private readonly IErrorLogger _errorLogger;
        private readonly RabbitQueueDeclaration _queueDeclaration;
        private readonly ConnectionFactory _connectionFactory;

        /// <summary>
        /// Cancelled once, by StopOnce. Every wait and broker call takes its token, so a stop cuts
        /// all of them short.
        /// </summary>
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        /// <summary>
        /// Starts at zero. ConsumingLost releases it once per loss, which wakes the loop waiting in
        /// WaitForLostConsumerOrWatchdog.
        /// </summary>
        private readonly SemaphoreSlim _consumingLost = new SemaphoreSlim( 0 );
        internal readonly RabbitSubscriberHealthTracker _health;

        // Asks the broker whether the queue is still there.
        private readonly Func<CancellationToken, Task> _confirmConsumption;

        // Asks whether the broker still counts this subscriber. Reads one counter and sends no message, so
        // a subscriber can be told that it is no longer there without disturbing the ones that are.
        private readonly Func<Task<Int32>> _queueConsumerCount;

        // Tells that subscriber apart: a second dead subscriber keeps its counter above zero.
        private readonly Func<Boolean> _consumerIsRunning;

        private IConnection _connection;
        private IChannel _channel;
        private AsyncEventingBasicConsumer _consumer;
        /// <summary>
        /// Starts true, so the loop sees a new bus as not consuming and connects. It is set from
        /// broker callbacks and read by the loop.
        /// </summary>
        private volatile Boolean _consumerLost = true;

        private Task _keepConsuming;
        private Task _stop;
        private readonly Object _stopLock = new Object();

        /// <summary>
        /// Continuations run asynchronously, so the caller of Start does not resume inline on the
        /// consuming loop's thread.
        /// </summary>
        private readonly TaskCompletionSource _firstAttemptFinished =
            new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );

        internal RabbitReceiveOnlyMessageBus( RabbitSubscriptionSettings settings, Func<IIncomingMessage<TMessage>, Task> handler, IErrorLogger errorLogger )
        {
            if ( String.IsNullOrWhiteSpace( settings.HostName ) )
            {
                throw new ArgumentException( "Host name cannot be null or empty", nameof( settings ) );
            }

            // The port comes from settings, so a "host:port" value is rejected here.
            if ( settings.HostName.Contains( ':' ) )
            {
                throw new ArgumentException( "Host name should not contain port (use Port property instead)", nameof( settings ) );
            }

            _settings = settings;
            _handler = handler;
            _errorLogger = errorLogger;
            _queueDeclaration = new RabbitQueueDeclaration( settings.QueueType );
            _health = new RabbitSubscriberHealthTracker( settings.QueueName );
            _connectionFactory = RabbitConnectionFactory.ForSubscriber( settings );
            _confirmConsumption = ConfirmConsumptionOnServer;
            _queueConsumerCount = AskBrokerForConsumerCount;
            // The pattern reads _consumer once; a null consumer after CloseChannel counts as not
            // running.
            _consumerIsRunning = () => _consumer is { IsRunning : true };
        }

        // The watchdog reaches this through a fixture, where it can be faked.
        // This is not a free seam: it adds no possibility here, in production.
        // It is the way to test - the same thing InternalsVisibleTo is, in another shape.
        internal RabbitReceiveOnlyMessageBus( RabbitSubscriptionSettings settings, IErrorLogger errorLogger, Func<CancellationToken, Task> confirmConsumption,
                                              Func<Task<Int32>> queueConsumerCount, Func<Boolean> consumerIsRunning )
        {
            _settings = settings;
            _handler = _ => Task.CompletedTask;
            _errorLogger = errorLogger;
            _queueDeclaration = new RabbitQueueDeclaration( settings.QueueType );
            _health = new RabbitSubscriberHealthTracker( settings.QueueName );
            _connectionFactory = new ConnectionFactory();
            _confirmConsumption = confirmConsumption;
            _queueConsumerCount = queueConsumerCount;
            _consumerIsRunning = consumerIsRunning;
        }

        internal RabbitSubscriberHealth Health => _health.Snapshot();

        /// <summary>
        /// Keeps connecting and consuming until Stop() is called.
        /// </summary>
        /// <returns>Completes once the connection and queue have been opened for the first time, or when
        /// stopped. It never throws: if the broker is unreachable, this returns after the first
        /// unsuccessful attempt, and the connecting carries on in the background.</returns>
        internal async Task Start()
        {
            // A second Start reuses the running loop and awaits the same first attempt.
            _keepConsuming ??= Task.Run( KeepConsuming );

            await _firstAttemptFinished.Task;
        }

        internal Task Stop()
        {
            lock ( _stopLock )
            {
                // Every Stop and DisposeAsync shares one StopOnce task, so the shutdown runs only
                // once.
                return _stop ??= StopOnce();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stop first: the token source and the semaphore stay in use until the loop has ended.
            await Stop();

            _stopping.Dispose();
            _consumingLost.Dispose();
        }

        private async Task StopOnce()
        {
            // Cancel first, so the loop, its delays and any broker call in flight end before the
            // channel and connection are closed under them.
            _stopping.Cancel();

            try
            {
                if ( _keepConsuming != null )
                {
                    await _keepConsuming;
                }
            }
            catch ( Exception exception )
            {
                TryLogWarning( "RabbitMQ subscriber for queue " + _settings.QueueName + " stopped with an error: " + exception.Message );
            }

            await CloseChannel();
            await CloseConnection();

            _health.ConsumingStopped( "Stopped by the host." );
        }

        /// <summary>
        /// All three must hold: a loss can be reported before the client marks the connection or
        /// channel as closed.
        /// </summary>
        private Boolean IsConsuming => !_consumerLost && _connection is { IsOpen : true } && _channel is { IsOpen : true };

        private async Task KeepConsuming()
        {
            var reconnectDelay = FirstReconnectDelay;
            var isFirstAttempt = true;

            while ( !_stopping.IsCancellationRequested )
            {
                try
                {
                    if ( IsConsuming )
                    {
                        // True only when a watchdog check found the consumer still registered.
                        // That resets the backoff, so the next outage starts again at 1 s.
                        if ( await WaitForLostConsumerOrWatchdog() )
                        {
                            reconnectDelay = FirstReconnectDelay;
                        }

                        continue;
                    }

                    // The first attempt runs at once; later ones wait first.
                    if ( !isFirstAttempt )
                    {
                        await Delay( reconnectDelay );
                        // With a 30 s cap the waits go 1, 2, 4, 8, 16, 30, 30 s.
                        reconnectDelay = TimeSpan.FromTicks( Math.Min( reconnectDelay.Ticks * 2, _settings.MaxReconnectDelay.Ticks ) );

                        // Delay swallows cancellation, so the stop has to be checked here.
                        if ( _stopping.IsCancellationRequested ) break;
                    }

                    isFirstAttempt = false;

                    await StartConsuming();

                    // A loss reported after StartConsuming cleared the flag leaves it true. The
                    // loop then reconnects without reporting a start.
                    if ( !_consumerLost )
                    {
                        _health.ConsumingStarted();
                        TryLogSystem( "RabbitMQ subscriber is consuming from queue " + _settings.QueueName + "." );
                    }
                }
                catch ( Exception exception ) when ( !_stopping.IsCancellationRequested )
                {
                    _consumerLost = true;
                    // Only the channel is closed. StartConsuming reuses the connection if it is
                    // still open.
                    await CloseChannel();

                    _health.ConsumingStopped( exception.Message );
                    // reconnectDelay has already been doubled, so the logged figure is the wait
                    // before the next attempt.
                    TryLogError( exception, $"RabbitMQ subscriber for queue {_settings.QueueName} is not consuming. Retrying in {reconnectDelay.TotalSeconds:F0} s." );
                }
                catch ( Exception )  //intentionally catch EVERYTHING so this never bombs out
                {
                    break; // ... because being stopped is okay
                }
                finally
                {
                    // isFirstAttempt turns false only once an attempt has been made, so Start is
                    // released when that attempt ends, whatever its outcome.
                    if ( !isFirstAttempt )
                    {
                        _firstAttemptFinished.TrySetResult();
                    }
                }
            }

            // Covers a stop that comes before any attempt, so Start does not wait on a loop that
            // has ended.
            _firstAttemptFinished.TrySetResult();
        }

        /// <summary>
        /// Opens the connection and the queue, and starts consuming.
        /// </summary>
        /// <exception cref="BrokerUnreachableException">The broker could not be reached.</exception>
        /// <exception cref="OperationInterruptedException">The queue could not be declared: it conflicts with an existing one.</exception>
        private async Task StartConsuming()
        {
            // Each attempt starts from a fresh channel; one left half-open by the last attempt is
            // closed here.
            await CloseChannel();

            if ( _connection is not { IsOpen : true } )
            {
                await CloseConnection();

                var connection = _connectionFactoryOverride != null
                                     ? await _connectionFactoryOverride( _connectionFactory, _stopping.Token )
                                     : await _connectionFactory.CreateConnectionAsync( _stopping.Token );
                // The handler captures this connection, so ConsumingLost can tell a late shutdown
                // of an older connection apart from this one.
                connection.ConnectionShutdownAsync += ( _, reason ) => ConsumingLost( connection, $"Connection closed: {reason.ReplyCode} {reason.ReplyText}." );
                _connection = connection;
            }

            var channel = await DeclareQueueAndBind( _connection );

            var consumer = new AsyncEventingBasicConsumer( channel );
            // Each delivery is acknowledged on the channel it came in on, because its tag is only
            // valid there.
            consumer.ReceivedAsync += ( _, delivery ) => HandleDelivery( channel, delivery );
            channel.ChannelShutdownAsync += ( _, reason ) => ConsumingLost( channel, $"Channel closed: {reason.ReplyCode} {reason.ReplyText}." );
            // Cancelling our own consumer also unregisters it; WasBrokerCancel keeps that from
            // counting as a loss.
            consumer.UnregisteredAsync += ( _, _ ) => WasBrokerCancel( consumer ) ? ConsumingLost( channel, "The broker cancelled the consumer: the queue was deleted, or its node is down." ) : Task.CompletedTask;

            // The flag is cleared and the fields are set before BasicConsumeAsync, so a shutdown
            // during that call matches this channel and counts as a loss.
            _consumerLost = false;
            _channel = channel;
            _consumer = consumer;

            // With autoAck off, each delivery stays unacknowledged until HandleDelivery
            // acknowledges it, republishes it or rejects it.
            await channel.BasicConsumeAsync( _settings.QueueName, autoAck: false, consumer, cancellationToken: _stopping.Token );
        }

        private async Task<IChannel> DeclareQueueAndBind( IConnection connection )
        {
            // A channel that fails part-way through has to be closed, or it is left open until
            // the connection itself goes.
            var channel = await connection.CreateChannelAsync( cancellationToken: _stopping.Token );

            try
            {
                // These may return another channel than the one passed in. The variable always
                // holds the latest one, which is the one bound, returned, or disposed on failure.
                channel = await _queueDeclaration.EnsureExchange( connection, channel, _settings.ExchangeName, _settings.ExchangeType, _stopping.Token );
                channel = await _queueDeclaration.EnsureQueue( connection, channel, _settings.QueueName, _stopping.Token );

                await channel.QueueBindAsync( _settings.QueueName, _settings.ExchangeName, _settings.RoutingKey, arguments: null, noWait: false, cancellationToken: _stopping.Token );

                if ( _settings.PrefetchCount > 0 )
                {
                    // How many deliveries are sent ahead of time. Only matters because
                    // there is a handler below: with 0 here the broker sends as fast
                    // as it can and this client buffers them, which is what runs up memory.
                    await channel.BasicQosAsync( 0, _settings.PrefetchCount, global: false, _stopping.Token );
                }

                return channel;
            }
            catch
            {
                await channel.DisposeAsync();
                throw;
            }
        }

        private async Task HandleDelivery( IChannel channel, BasicDeliverEventArgs delivery )
        {
            if ( _stopping.IsCancellationRequested )
            {
                // Stopping: the channel is about to be closed, and the broker will deliver the message again.
                return;
            }

            // TryHandle catches the handler's failures, so each HandlerStarted is matched by a
            // HandlerFinished.
            _health.HandlerStarted();
            var handled = await TryHandle( delivery );
            _health.HandlerFinished();

            // A delivery finished after the channel it arrived on was lost is not acknowledged here:
            // the broker requeues whatever that channel still had, and delivers it again.
            if ( !channel.IsOpen )
            {
                return;
            }

            try
            {
                if ( handled )
                {
                    // The acknowledgement does not take the stopping token, so a message handled
                    // just before Stop is still confirmed.
                    await channel.BasicAckAsync( delivery.DeliveryTag, multiple: false, cancellationToken: default );
                    return;
                }

                // True when the message was rejected for good rather than republished for another
                // attempt.
                if ( await RabbitRedelivery.RetryOrDeadLetter( channel, delivery, _settings.QueueName, _settings.MaxDeliveryAttempts, _stopping.Token ) )
                {
                    TryLogWarning( $"RabbitMQ subscriber for queue {_settings.QueueName} gave up on a message after {_settings.MaxDeliveryAttempts} deliveries; it is in {RabbitQueueDeclaration.DeadLetterQueueName( _settings.QueueName )}." );
                }
            }
            catch ( Exception exception )
            {
                TryLogWarning( "RabbitMQ subscriber for queue " + _settings.QueueName + " could not acknowledge a message; the broker will redeliver it. " + exception.Message );
            }
        }

        private async Task<Boolean> TryHandle( BasicDeliverEventArgs delivery )
        {
            try
            {
                // A message that has failed before may be handled twice, and a handler that is not
                // idempotent may do its work twice.
                if ( delivery.Redelivered || RabbitRedelivery.AttemptNumber( delivery ) > 0 )
                {
                    TryLogWarning( "RabbitMQ subscriber for queue " + _settings.QueueName + " is handling a redelivered message; a handler that is not idempotent may do its work twice." );
                }

                // Deserialization happens inside this try, so a body that does not parse as
                // TMessage counts as a failed attempt and goes through the retries.
                await _handler( new RabbitIncomingMessage<TMessage>( delivery ) );

                return true;
            }
            catch ( Exception exception )
            {
                TryLogError( exception, null );

                // The message stays unacknowledged during this wait, so with a prefetch of 1 the
                // queue delivers nothing else for NackDelay, 15 s by default.
                await Delay( _settings.NackDelay ); // do not retry immediately, or the queue becomes a tight loop
                return false;
            }
        }

        /// <summary>
        /// Whether a consumer being unregistered means the broker dropped it, rather than this client
        /// letting it go. Only the first kind must make this reconnect: the second is how it stops.
        /// </summary>
        internal static Boolean WasBrokerCancel( AsyncEventingBasicConsumer consumer )
        {
            // A missing shutdown reason counts as a broker cancel; only a shutdown this
            // application started is ignored.
            return consumer.ShutdownReason is not { } reason || reason.Initiator != ShutdownInitiator.Application;
        }

        /// <summary>
        /// Called when the channel or the connection closes by surprise. Only the first report is acted
        /// on until consuming starts again.
        /// </summary>
        private Task ConsumingLost( Object channelOrConnection, String reason )
        {
            // Reports while stopping, repeated ones, and ones from an old channel or connection are ignored.
            if ( _stopping.IsCancellationRequested || _consumerLost || ( channelOrConnection != _channel && channelOrConnection != _connection ) )
            {
                return Task.CompletedTask;
            }

            // Set before the release, so the loop sees that it is not consuming when it wakes.
            _consumerLost = true;
            _health.ConsumingStopped( reason );
            TryLogWarning( $"RabbitMQ subscriber for queue {_settings.QueueName} stopped consuming. {reason} Reconnecting." );

            _consumingLost.Release();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks once whether the broker still counts this subscriber's consumer, the same as
        /// <see cref="WaitForLostConsumerOrWatchdog"/> does between two reports. The test drives the
        /// watchdog this way, without waiting a whole <see cref="RabbitSubscriptionSettings.WatchdogInterval"/>.
        /// </summary>
        internal Task<Boolean> WatchdogCheck() => CheckConsumerStillRegistered();

        /// <summary>
        /// Waits for a lost consumer to be reported, and asks the broker from time to time whether the
        /// consumer this subscriber thinks it has is still there.
        /// </summary>
        private async Task<Boolean> WaitForLostConsumerOrWatchdog()
        {
            try
            {
                // True if consuming was lost; false if the watchdog interval passed without a report.
                if ( await _consumingLost.WaitAsync( _settings.WatchdogInterval, _stopping.Token ) )
                {
                    // A reported loss returns false, so the backoff is not reset for it.
                    return false;
                }

                return await CheckConsumerStillRegistered();
            }
            catch ( OperationCanceledException ) when ( _stopping.IsCancellationRequested )
            {
                return false;
            }
        }

        private async Task<Boolean> CheckConsumerStillRegistered()
        {
            // Captured so that a loss found by these checks is reported against the channel they
            // checked. If that channel has been replaced since, ConsumingLost ignores the report.
            var channel = _channel;

            if ( channel == null || !IsConsuming )
            {
                return false;
            }

            try
            {
                // Local state is checked first; a consumer that has stopped here needs no round
                // trip to the broker.
                if ( _consumerIsRunning() )
                {
                    // The consumer runs here, but the broker counts none on the queue.
                    if ( await _queueConsumerCount() == 0 )
                    {
                        // The result is false unless ConsumingLost ignored the report as stale.
                        await ConsumingLost( channel, "Watchdog: the broker counts no consumer on the queue." );
                        return IsConsuming;
                    }

                    // A single failed confirmation may be a passing hiccup; two in a row,
                    // WatchdogRetryGap apart, mean the link is gone.
                    if ( await ConfirmationFailsTwice() )
                    {
                        // Two failures take WatchdogRetryGap (1 s) plus up to two
                        // WatchdogConfirmTimeout waits.
                        await ConsumingLost( channel, "Watchdog: the server did not confirm the subscription." );
                    }
                }
                else
                {
                    // The consumer is no longer running on this side.
                    await ConsumingLost( channel, "Watchdog: the consumer is no longer running." );
                }
            }
            catch ( Exception exception )
            {
                // An error raised by any broker call in these checks counts as a loss too.
                await ConsumingLost( channel, "Watchdog: " + exception.Message );
            }

            return IsConsuming;
        }

        private async Task<Boolean> ConfirmationFailsTwice()
        {
            if ( await ConfirmationSucceeds() )
            {
                return false;
            }

            await Delay( WatchdogRetryGap );

            // A stop during the gap does not count as a failure, so shutting down is not reported
            // as a lost consumer.
            return !_stopping.IsCancellationRequested && !await ConfirmationSucceeds();
        }

        private async Task<Boolean> ConfirmationSucceeds()
        {
            try
            {
                // WaitAsync limits the wait to WatchdogConfirmTimeout. A timeout throws, and every
                // exception counts as a failed confirmation.
                await _confirmConsumption( _stopping.Token ).WaitAsync( _settings.WatchdogConfirmTimeout, _stopping.Token );

                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// A passive declare leaves the queue as it is and fails if the queue is gone. The count
        /// the broker returns is unsigned, so it is cast.
        /// </summary>
        private async Task<Int32> AskBrokerForConsumerCount() =>
            (Int32)( await _channel.QueueDeclarePassiveAsync( _settings.QueueName, _stopping.Token ) ).ConsumerCount;

        /// <summary>
        /// Opens a channel on the connection already in use and asks the broker about the queue.
        /// A failure here means the server could not be asked, or the queue is gone.
        /// </summary>
        /// <exception cref="InvalidOperationException">The connection is not open.</exception>
        /// <exception cref="OperationInterruptedException">The queue check itself failed.</exception>
        private async Task ConfirmConsumptionOnServer( CancellationToken cancellationToken )
        {
            if ( _connection is not { IsOpen : true } )
            {
                throw new InvalidOperationException( "the connection is not open." );
            }

            // Uses a separate channel because a failed passive declare closes the channel it ran
            // on. Run on the consuming channel, it would stop the consumer.
            var channel = await _connection.CreateChannelAsync( cancellationToken: cancellationToken );

            try
            {
                await channel.QueueDeclarePassiveAsync( _settings.QueueName, cancellationToken );
            }
            finally
            {
                await channel.DisposeAsync();
            }
        }

        private async Task CloseChannel()
        {
            // The fields are cleared before any await, so a shutdown event raised by this close no
            // longer matches _channel, and ConsumingLost ignores it.
            var channel = _channel;
            _channel = null;
            _consumer = null;

            if ( channel == null )
            {
                return;
            }

            try
            {
                if ( channel.IsOpen )
                {
                    await channel.CloseAsync().WaitAsync( CloseTimeout );
                }

                await channel.DisposeAsync().AsTask().WaitAsync( CloseTimeout );
            }
            catch ( Exception exception )
            {
                // Close errors are only logged, so a channel that will not close cannot block a
                // reconnect or Stop.
                TryLogWarning( "RabbitMQ subscriber for queue " + _settings.QueueName + " could not close its old channel: " + exception.Message );
            }
        }

        private async Task CloseConnection()
        {
            var connection = _connection;
            // Cleared first for the same reason as the channel in CloseChannel.
            _connection = null;

            if ( connection == null )
            {
                return;
            }

            try
            {
                if ( connection.IsOpen )
                {
                    await connection.CloseAsync().WaitAsync( CloseTimeout );
                }

                await connection.DisposeAsync().AsTask().WaitAsync( CloseTimeout );
            }
            catch ( Exception exception )
            {
                TryLogWarning( "RabbitMQ subscriber for queue " + _settings.QueueName + " could not close its old connection: " + exception.Message );
            }
        }

        private async Task Delay( TimeSpan delay )
        {
            try
            {
                // Cancellation ends the wait early and is swallowed, so callers check _stopping
                // themselves.
                await Task.Delay( delay, _stopping.Token );
            }
            catch ( OperationCanceledException )
            {
            }
        }

        private void TryLogError( Exception exception, String extraDebuggingInfo )
        {
            try
            {
                if ( extraDebuggingInfo == null )
                {
                    _errorLogger.AddToErrorLog( exception, LogMetaData.None );
                }
                else
                {
                    _errorLogger.AddToErrorLog( exception, extraDebuggingInfo, LogMetaData.Create( "SYSTEM" ) );
                }
            }
            catch
            {
                // A broken logger must not bring the consuming loop down with it.
            }
        }

        private void TryLogWarning( String warningMessage )
        {
            try
            {
                _errorLogger.AddWarningToErrorLog( warningMessage, LogMetaData.Create( "SYSTEM" ) );
            }
            catch
            {
            }
        }

        private void TryLogSystem( String traceMessage )
        {
            try
            {
                _errorLogger.AddToSystemLog( traceMessage, LogMetaData.None );
            }
            catch
            {
            }
        }
    }
}
