using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using Polly;
using Polly.Retry;

namespace TELTATRO.Messaging.AzureServiceBus.ServiceBus;

/// <summary>
///     Retries sending messages to Azure Service Bus when the failure is
///     transient (throttling -> ServerBusy, connection/link issues) or a
///     timeout, using exponential backoff with jitter.
///     The number of retries is derived from <see cref="RetryBudget" />, and
///     each individual wait is capped at <see cref="MaxBackoffSeconds" />
///     (4 minutes).
///
///     This retries the individual send call, not the whole logical publish
///     operation. If a send call exhausts its retries, the exception propagates
///     to the caller of EnqueueMessage, which is why the publishers log the
///     payload there.
/// </summary>
public class AzureServiceBusRetryPolicy : IMessageBusRetryPolicy
{
    /// <summary>
    ///     The default for <see cref="RetryBudget" />. The number of retries is
    ///     derived from this budget and the backoff -- see
    ///     <see cref="ComputeRetryCount" />.
    /// </summary>
    public static readonly TimeSpan DefaultRetryBudget = TimeSpan.FromMinutes(20);

    /// <summary>
    ///     The most any single backoff wait is allowed to reach.
    /// </summary>
    private const double MaxBackoffSeconds = 240;

    /// <summary>
    ///     Upper bound on the number of retries, whatever the budget.
    /// </summary>
    private const int MaxRetries = 100;

    private readonly IErrorLogger _errorLogger;
    private readonly AsyncRetryPolicy _policy;

    private readonly int _retryCount;

    /// <param name="retryBudget">
    ///     How long the retries may keep going before giving up; null to use
    ///     <see cref="DefaultRetryBudget" />.
    /// </param>
    public AzureServiceBusRetryPolicy(IErrorLogger errorLogger, TimeSpan? retryBudget = null)
    {
        _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
        RetryBudget = retryBudget ?? DefaultRetryBudget;
        // Computed once here, so the policy's retry count is fixed for this instance's lifetime.
        _retryCount = ComputeRetryCount(RetryBudget);

        // Copied into a local so the onRetry lambda can report "attempt n/total".
        var totalRetries = _retryCount;

        // Only transient ServiceBusException and TimeoutException are retried; any other exception
        // escapes on the first failure, with no retry log entry.
        _policy = Policy
            .Handle<ServiceBusException>(ex => ex.IsTransient)
            .Or<TimeoutException>()
            .WaitAndRetryAsync(
                _retryCount,
                retryAttempt =>
                    // Exponential backoff (2s, 4s, 8s, 16s, ...), capped at
                    // MaxBackoffSeconds so no single wait gets ridiculously long
                    // once a few retries in, regardless of the budget, plus up to
                    // a second of jitter so concurrent senders don't all retry in
                    // lockstep.
                    TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryAttempt), MaxBackoffSeconds)) +
                    TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000)),
                (exception, timeSpan, retryCount, context) =>
                    errorLogger.AddToErrorLog(
                        new SimpleFriendlyException(
                            $"Azure ServiceBus publish failed (attempt {retryCount}/{totalRetries}). " +
                            $"Retrying in {timeSpan.TotalSeconds:F1}s...",
                            exception.Message),
                        LogMetaData.Create("SYSTEM"))
            );
    }

    public string ProviderName => "Azure ServiceBus";

    /// <summary>
    ///     How long <see cref="ExecuteAsync" /> may keep retrying -- see
    ///     <see cref="DefaultRetryBudget" /> -- converted into a retry count at
    ///     construction by <see cref="ComputeRetryCount" />.
    /// </summary>
    public TimeSpan RetryBudget { get; }

    /// <summary>
    ///     Converts a budget on how long to keep retrying into the number of
    ///     retries implied by the backoff -- the smallest count whose waits
    ///     (jitter aside) reach the budget, at most <see cref="MaxRetries" />.
    /// </summary>
    public static int ComputeRetryCount(TimeSpan budget)
    {
        // With the default 1200s budget the waits are 2, 4, 8, 16, 32, 64, 128 (254s after 7
        // retries), then 240s each: 494, 734, 974, 1214. That gives 11 retries.
        var remaining = budget.TotalSeconds;
        // A zero or negative budget means no retries: the send is tried once.
        if (remaining <= 0) return 0;
        // Sums the same waits as the policy's backoff, which starts at 2s for the first retry.
        double cumulative = 0;
        var retries = 0;
        // Stops at the first count whose summed waits reach the budget, so the real total may
        // overshoot it by up to one wait plus jitter per retry.
        while (cumulative < remaining && retries < MaxRetries)
        {
            retries++;
            // Must stay in step with the backoff lambda in the constructor (2^attempt, capped at
            // MaxBackoffSeconds), or the count no longer matches the budget.
            cumulative += Math.Min(Math.Pow(2, retries), MaxBackoffSeconds);
        }

        return retries;
    }

    public Task ExecuteAsync(Func<Task> action)
    {
        // One call covers the first attempt plus up to the computed retries; after that the last
        // exception is rethrown to the caller.
        return _policy.ExecuteAsync(action);
    }
}
