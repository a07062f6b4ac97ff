/*
 * A trigger template run as a scheduled job; parameters, progress reporting and cancellation are
 * all optional and default to null or none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template;

public interface IScheduledJobWorkflowTriggerTemplate
   : IWorkflowTriggerTemplate
{
   Task ExecuteAsync(IDictionary<string, object> parameters = null, IProgress<SagaProgress> progress = null, CancellationToken cancellationToken = default);
}
