/*
 * Runs asynchronous Service Bus operations under a Polly retry policy that retries only transient
 * ServiceBusExceptions and TimeoutExceptions. The constructor turns a time budget into a retry
 * count with ComputeRetryCount and builds the policy once, and both ExecuteAsync overloads share
 * it. Each wait is 2^attempt seconds, capped at 240, plus under one second of random jitter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using Azure.Messaging.ServiceBus;
using Polly;
using Polly.Retry;

namespace TELTATRO.Messaging.AzureServiceBus.ServiceBus
{
    public class AzureServiceBusRetryPolicy : IMessageBusRetryPolicy
    {
        public static readonly TimeSpan DefaultRetryBudget = TimeSpan.FromMinutes(20);

        public string ProviderName => "Azure ServiceBus";

        public TimeSpan RetryBudget { get; }

        private const double MaxBackoffSeconds = 240;
        private readonly IErrorLogger _errorLogger;
        private readonly AsyncRetryPolicy _policy;
        private readonly int _retryCount;

        // Hard safety cap on the number of retries.
        private const int MaxRetries = 100;

        public AzureServiceBusRetryPolicy(IErrorLogger errorLogger, TimeSpan? retryBudget = null)
        {
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
            // A null budget falls back to the 20-minute default.
            RetryBudget = retryBudget ?? DefaultRetryBudget;

            // With 1200 s, waits of 2, 4 … 128 add up to 254, and three capped 240 s waits reach
            // 974, so an eleventh wait pushes the total to 1214 and gives 11 retries.
            _retryCount = ComputeRetryCount(RetryBudget);

            _policy = Policy
                .Handle<ServiceBusException>(ex => ex.IsTransient)
                .Or<TimeoutException>()
                .WaitAndRetryAsync(_retryCount,
                    retryAttempt => TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryAttempt), MaxBackoffSeconds)) +
                                    TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000)),
                    (exception, timeSpan, retryCount, context) =>
                    {
                        // Every retry is logged before its wait, with the attempt out of the total
                        // and the planned delay including jitter.
                        _errorLogger.AddToErrorLog(new SimpleFriendlyException(
                            $"Azure ServiceBus publish failed (attempt {retryCount}/{_retryCount}). Retrying in {timeSpan.TotalSeconds:F1}s...",
                            exception.Message),
                            LogMetaData.Create("SYSTEM"));
                    });
        }

        /// <summary>
        /// Number of retries for a budget: counts the waits (2^i capped at <see cref="MaxBackoffSeconds"/>,
        /// for i starting at 1) until their sum reaches the budget, at most <see cref="MaxRetries"/>.
        /// Returns 0 for non-positive budgets.
        /// </summary>
        public static int ComputeRetryCount(TimeSpan budget)
        {
            var seconds = budget.TotalSeconds;
            // With zero retries the action runs once and any failure propagates at once.
            if (seconds <= 0) return 0;

            double elapsed = 0;
            int n = 0;
            // Jitter is not counted, so real waiting can run slightly past the budget.
            while (elapsed < seconds && n < MaxRetries)
            {
                n++;
                elapsed += Math.Min(Math.Pow(2, n), MaxBackoffSeconds);
            }
            return n;
        }

        public Task ExecuteAsync(Func<Task> action)
        {
            return _policy.ExecuteAsync(action);
        }

        public Task ExecuteAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            // The token goes to each attempt and to Polly, which can also stop between attempts.
            return _policy.ExecuteAsync(action, cancellationToken);
        }
    }
}
