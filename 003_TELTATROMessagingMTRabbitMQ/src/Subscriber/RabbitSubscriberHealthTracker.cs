/*
 * Records one subscriber's consume and handler state under a single lock and copies it into an
 * immutable RabbitSubscriberHealth through Snapshot. ConsumingStarted and ConsumingStopped flip
 * the consuming flag and manage the not-consuming timestamp. HandlerStarted and HandlerFinished
 * bracket each handler run. Every start after the first adds to the recovery count, so history
 * carries across consumer replacements that reuse the same tracker.
 */
using System;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// <para>
    ///     Thread-safe mutable state behind <see cref="RabbitSubscriberHealth"/>. Lives on the
    ///     subscriber (spanning its recovery generations) rather than on a single consumer, so a
    ///     consumer replacement after an unhealthy-broker blip keeps its history and so consumer
    ///     exceptions can be surfaced.
    /// </para>
    /// </summary>
    internal class RabbitSubscriberHealthTracker
    {
        private readonly object _lock = new();

        private readonly string _queueName;
        private bool _hasEverConsumed;
        private bool _isConsuming;
        /// <summary>
        /// Starts at construction time, so a tracker that never starts consuming reports
        /// non-consuming since it was created.
        /// </summary>
        private DateTime? _notConsumingSinceUtc = DateTime.UtcNow;
        private DateTime? _lastMessageReceivedUtc;
        private DateTime? _handlerRunningSinceUtc;
        private DateTime? _lastRecoveredUtc;
        private int _recoveryCount;
        private string? _lastError;
        private DateTime? _lastErrorUtc;

        internal RabbitSubscriberHealthTracker(string queueName) => _queueName = queueName;

        internal void ConsumingStarted()
        {
            lock (_lock)
            {
                // Only the first start skips the count, and any later call increments it, even one
                // with no stop before it; for example, start, stop, start gives RecoveryCount 1.
                if (_hasEverConsumed)
                {
                    // Re-establishment of a connection blip we already self-healed - audit trail, not first start.
                    _lastRecoveredUtc = DateTime.UtcNow;
                    _recoveryCount++;
                }

                _hasEverConsumed = true;
                _isConsuming = true;
                _notConsumingSinceUtc = null;
            }
        }

        internal void ConsumingStopped(string? reason)
        {
            lock (_lock)
            {
                // Stamps only the change away from consuming, so repeated stops keep the earliest
                // time: a stop at T1 followed by one at T2 leaves T1.
                if (_isConsuming)
                {
                    _notConsumingSinceUtc = DateTime.UtcNow;
                }

                _isConsuming = false;
                // Overwritten on every stop, even with a null reason.
                _lastError = reason;
                _lastErrorUtc = DateTime.UtcNow;
            }
        }

        internal void HandlerStarted()
        {
            lock (_lock)
            {
                // One timestamp feeds both fields; HandlerFinished clears only the running one, so
                // the last-received time stays.
                _lastMessageReceivedUtc = _handlerRunningSinceUtc = DateTime.UtcNow;
            }
        }

        internal void HandlerFinished()
        {
            lock (_lock)
            {
                _handlerRunningSinceUtc = null;
            }
        }

        internal RabbitSubscriberHealth Snapshot()
        {
            lock (_lock)
            {
                // Built under the lock so every field in the copy reflects the same moment.
                return new RabbitSubscriberHealth
                {
                    QueueName = _queueName,
                    IsConsuming = _isConsuming,
                    NotConsumingSinceUtc = _notConsumingSinceUtc,
                    LastMessageReceivedUtc = _lastMessageReceivedUtc,
                    HandlerRunningSinceUtc = _handlerRunningSinceUtc,
                    LastRecoveredUtc = _lastRecoveredUtc,
                    RecoveryCount = _recoveryCount,
                    LastError = _lastError,
                    LastErrorUtc = _lastErrorUtc
                };
            }
        }
    }
}
