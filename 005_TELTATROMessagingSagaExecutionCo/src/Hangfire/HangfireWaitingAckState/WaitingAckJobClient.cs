/*
 * Sets the final state of an existing Hangfire background job from outside that job: succeeded
 * with a result and timings, failed with an exception, or deleted. Each call creates a new
 * BackgroundJobClient, which works against Hangfire's globally configured job storage.
 */
using System;
using Hangfire;
using Hangfire.States;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState
{
    public static class WaitingAckJobClient
    {
        public static void MarkAsSucceeded(string jobId, object result, long latency, long performanceDuration)
        {
            // The latency and performanceDuration values are recorded unchanged in the
            // SucceededState.
            new BackgroundJobClient().ChangeState(jobId, new SucceededState(result, latency, performanceDuration));
        }

        public static void MarkAsFailed(string jobId, Exception exception)
        {
            new BackgroundJobClient().ChangeState(jobId, new FailedState(exception));
        }

        public static void MarkAsDeleted(string jobId)
        {
            // Delete moves the job to Hangfire's deleted state rather than erasing its record.
            new BackgroundJobClient().Delete(jobId);
        }
    }
}
