/*
 * Asynchronously reads every workflow trigger as a base-typed trigger record.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.Trigger;

public interface IWorkflowTriggerReader
{
   Task<IEnumerable<WorkflowTriggerBase>> Read();
}
