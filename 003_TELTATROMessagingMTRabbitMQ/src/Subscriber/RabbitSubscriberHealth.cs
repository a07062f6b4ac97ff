using System;

namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber
{
    /// <summary>
    /// <para>
    ///     A snapshot of one RabbitMQ subscriber's consume-loop health, for surfacing as a
    ///     microservice health / readiness check and for baseline observability signals.
    /// </para>
    ///
    /// <para>
    ///     Distinguishes the silent failure modes of a RabbitMQ consumer: an idle queue (healthy) versus
    ///     a consumer that stopped consuming and went deaf with no in-process retry path (NOT healthy).
    ///     It also records the last consumed message and whether a handler is still running, so a
    ///     deadlocked handler (long-running, never completing) is distinguishable from genuine inactivity.
    /// </para>
    ///
    /// <para>
    ///     NOTE: this deliberately does NOT claim whipped-off-queue / DLQ-publish counters, because that
    ///     reception/DLX accounting currently lives only in per-receiver local fields.  It exposes the
    ///     signals available TODAY.
    /// </para>
    /// </summary>
    public class RabbitSubscriberHealth
    {
        /// <summary>The queue / subscription this subscriber consumes from.</summary>
        public required string QueueName { get; init; }

        /// <summary>True while the consume loop is healthy (channel open, consumer tag held).</summary>
        public bool IsConsuming { get; init; }

        /// <summary>
        /// If not consuming: how long it has been non-consuming (the liveness watchdog's trigger signal).
        /// Null while consuming.  This is the key indicator that alerts in the wider
        /// microservice platform should be raised when no messages are consumed from the Queue.
        /// </summary>
        public DateTime? NotConsumingSinceUtc { get; init; }

        /// <summary>Last message received AND started processing (receive, or an in-process retry), UTC; null if none this run.</summary>
        public DateTime? LastMessageReceivedUtc { get; init; }

        /// <summary>
        /// Non-null exactly while the user handler for the in-flight message is still executing; its
        /// value is when processing started.  A non-null value that stays for long = a possibly
        /// wedged/deadlocked handler (the "stuck in client code" case), as opposed to an idle queue.
        /// </summary>
        public DateTime? HandlerRunningSinceUtc { get; init; }

        /// <summary>When consumption was last (re)established by the recovery loop or the liveness watchdog; null if never.</summary>
        public DateTime? LastRecoveredUtc { get; init; }

        /// <summary>
        /// Total successful re-establishments of consumption against a broker that was already being
        /// consumed by this subscriber -- i.e. connection blips that were self-healed.  Does NOT count the
        /// initial startup consumption.
        /// </summary>
        public int RecoveryCount { get; init; }

        /// <summary>Last consume-loop error / disconnect reason; null if none.</summary>
        public string? LastError { get; init; }

        /// <summary>
        /// UTC time LastError was recorded; the tracker sets both on every stop. The
        /// unstarted-subscriber snapshot carries LastError 'Not started.' with this and
        /// NotConsumingSinceUtc both null, and IsHealthy always returns false for a non-consuming
        /// snapshot whose NotConsumingSinceUtc is null. Example: stopped 90s ago with a 2-minute
        /// window is healthy; stopped 3 minutes ago is not.
        /// </summary>
        public DateTime? LastErrorUtc { get; init; }

        /// <summary>
        /// Suggested microservice readiness/liveness verdict: healthy while consuming, or while
        /// non-consuming for no longer than <paramref name="allowedTimeNotConsuming"/>
        /// (and hence may help the service not to hang around needlessly).  A caller may apply a more
        /// generous window during Sev0 outages or maintenance.
        /// </summary>
        public bool IsHealthy(TimeSpan allowedTimeNotConsuming)
        {
            //  A consumer that stopped consuming and never re-established it has gone deaf
            //  with no in-process path to recover - but the liveness watchdog gives it a chance before we become unhealthy
            return IsConsuming
                ? true
                : NotConsumingSinceUtc is not null &&
                  NotConsumingSinceUtc > DateTime.UtcNow - allowedTimeNotConsuming;
        }
    }
}
