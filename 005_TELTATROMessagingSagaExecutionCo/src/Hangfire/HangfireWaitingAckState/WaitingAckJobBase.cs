using System.Collections.Generic;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Server;

namespace TELTATRO.Messaging.SagaExecutionCoordinator.Hangfire.HangfireWaitingAckState
{
    /// <summary>
    /// A Hangfire job that starts a workflow for a tenant. Its final state may be set from outside Hangfire, by
    /// <see cref="WaitingAckJobClient"/>, once the workflow acknowledges it. Enqueue it with null for the perform
    /// context and the cancellation token: Hangfire supplies both when it runs the job. It is not retried
    /// automatically, so a job marked failed stays failed.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public abstract class WaitingAckJobBase
    {
        public abstract Task Execute(
            string workflowName,
            string tenantCode,
            string tenantJobID,
            IDictionary<string, object> parameters,
            PerformContext performContext,
            IJobCancellationToken cancellationToken);
    }
}
