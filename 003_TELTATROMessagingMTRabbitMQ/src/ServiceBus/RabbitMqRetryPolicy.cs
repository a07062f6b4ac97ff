using System;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.MTRabbitMQ.ServiceBus
{
    /// <summary>
    /// <para>
    ///     An IMessageBusRetryPolicy implementation using Polly retry with 
    ///     exponential backoff + random jitter
    /// </para>
    /// 
    ///
    /// <para>
    ///     Transparent RabbitMQ client recovery remains disabled, so client recovery's 10s quantized
    ///     reconnection interval does not apply.  When THIS backoff is in use, tight initial retries
    ///     catch a fast channel blip almost immediately, exponential growth walks across a 20-30s
    ///     service-side reset, and the 240s cap survives even a 5-min broker outage while still inside
    ///     the 20-minute RetryBudget.
    /// </para>
    ///
    /// <para>
    ///     outageTargetRetrySeconds == 0 = explicit fail-fast opt-out (RetryBudget = 0 = no retries).
    /// </para>
    /// </summary>
    public class RabbitMqRetryPolicy : IMessageBusRetryPolicy
    {
        /// <summary>Default TOTAL backoff-sleep budget: 20 minutes.</summary>
        public static readonly TimeSpan DefaultRetryBudget = TimeSpan.FromMinutes(20);

        /// <summary>
        /// The per-wait cap: 2^n seconds passes it at retry 8 (2^8 = 256 &gt; 240), so every wait
        /// from the eighth retry on is 240s plus jitter.
        /// </summary>
        private const double MaxBackoffSeconds = 240;

        /// <summary>Ceiling on the retry count regardless of the configured budget -- also bounds the per-publish wall-clock.</summary>
        private const int MaxRetries = 100;

        private readonly IErrorLogger _errorLogger;

        /// <summary>
        /// Built once here and shared by every ExecuteAsync call, so all publishes use the same
        /// retry count and exception filter.
        /// </summary>
        private readonly AsyncRetryPolicy _policy;
        private readonly int _retryCount;

        public string ProviderName => "RabbitMQ";

        /// <summary>The TOTAL backoff-sleep budget this policy was built with.</summary>
        public TimeSpan RetryBudget { get; }

        /// <summary>
        /// <para>
        ///     Constructed by the microservice launcher via MainStreamMessagingImplementations.GetRabbitMqServiceBusClient.
        /// </para>
        /// </summary>
        /// <param name="retryBudget">
        /// <para>
        ///     TOTAL backoff-sleep budget.  The HARD total-retry ceiling is the smaller of this budget
        ///     constrained to the <see cref="MaxBackoffSeconds"/> increment cap, and <see cref="MaxRetries"/>
        ///     (100).
        /// </para>
        /// <para>
        ///     OMITTED (null) = the RabbitMQ production default (20 minutes).  Explicit
        ///     TimeSpan.Zero (or a negative budget) is the only fail-fast opt-out (RetryBudget = 0 => 
        ///     no retries).
        /// </para>
        /// </param>
        public RabbitMqRetryPolicy(IErrorLogger errorLogger, TimeSpan? retryBudget = null)
        {
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));

            // Null means the 20-minute default; a zero or negative budget is kept as given and
            // yields zero retries.
            RetryBudget = retryBudget ?? DefaultRetryBudget;
            _retryCount = ComputeRetryCount(RetryBudget);

            // Only these exception types are retried; anything else propagates from the first
            // attempt. Retry n waits min(2^n, 240)s plus 0 to 999 ms of jitter, e.g. retry 3 waits
            // 8.0 to 9.0s; the jitter keeps many publishers from retrying in lockstep. With zero
            // retries the action runs once.
            _policy = Policy
                        .Handle<RabbitMQ.Client.Exceptions.AlreadyClosedException>()
                        .Or<RabbitMQ.Client.Exceptions.BrokerUnreachableException>()
                        .Or<RabbitMQ.Client.Exceptions.OperationInterruptedException>()
                        .Or<RabbitMQ.Client.Exceptions.ConnectFailureException>()
                        .Or<OperationCanceledException>()
                        .Or<TimeoutException>()
                        .WaitAndRetryAsync(
                                    _retryCount,
                                    retryAttempt =>
                                        TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryAttempt), MaxBackoffSeconds)) +
                                        TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000)),
                                    (exception, timeSpan, retryCount, context) =>
                                            _errorLogger.AddToErrorLog(
                                                    new SimpleFriendlyException(
                                                            $"RabbitMQ publish failed (attempt {retryCount}/{_retryCount}). " +
                                                                    $"Retrying in {timeSpan.TotalSeconds:F1}s...",
                                                            exception.Message),
                                                    LogMetaData.Create("SYSTEM")));
        }

        /// <inheritdoc />
        public Task ExecuteAsync(Func<Task> action) => _policy.ExecuteAsync(action);

        /// <inheritdoc />
        /// <remarks>
        ///     Forwards the token into Polly.  The token is
        ///     asserted at EVERY attempt (throws if cancelled) and posted to Polly so it checks between
        ///     BACKOFF WAITS too - worst-case cancellation latency = one attempt duration (the sleep is
        ///     token-aware).  The token-less overload above remains the no-token path for services not
        ///     yet migrated to graceful stop.
        /// </remarks>
        public Task ExecuteAsync(
                Func<CancellationToken, Task> action,
                CancellationToken cancellationToken)
            => _policy.ExecuteAsync(
                                cancellationToken => { cancellationToken.ThrowIfCancellationRequested(); return action(cancellationToken); },
                                cancellationToken);

        /// <summary>
        /// <para>
        ///     Hard-bounded retry COUNT for a TOTAL backoff-sleep budget: number of retries with
        ///     exponential backoff (capped at MaxBackoffSeconds per interval) until the cumulative
        ///     sleep reaches the budget, at most MaxRetries.
        /// </para>
        /// <para>
        ///     Returns <b>0</b> for a zero/negative budget (explicit-zero) WITHOUT entering the loop.
        /// </para>
        /// </summary>
        public static int ComputeRetryCount(TimeSpan budget)
        {
            // Worked example for the 20-minute default (1200s): seven retries wait 2+4+...+128 =
            // 254s, then each waits 240s. After retry 11 the sum is 1214s, so 11 is returned. A
            // 10s budget gives 3 (2+4+8).
            double totalBudgetSeconds = budget.TotalSeconds;

            if (totalBudgetSeconds <= 0)
            {
                // No-retry: a zero budget is the explicit fail-fast opt-out.
                return 0;
            }
            
            int retries = 0;
            double accumulated = 0;
            
            // The last retry may push the sum past the budget, so total planned sleep can exceed
            // it by up to one interval, jitter excluded. MaxRetries only binds for budgets above
            // 22334s, about 6.2 hours.
            while (accumulated < totalBudgetSeconds && retries < MaxRetries)
            {
                retries++;
                accumulated += Math.Min(Math.Pow(2, retries), MaxBackoffSeconds);
            }

            return retries;
        }
    }
}
