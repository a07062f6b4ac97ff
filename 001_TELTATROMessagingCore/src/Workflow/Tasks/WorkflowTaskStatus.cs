/*
 * A workflow task's state; Pending is zero, so unset values read as Pending.
 */
using TELTATRO.Data.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TELTATRO.Messaging.Core.Workflow.Tasks;

public enum WorkflowTaskStatus
{
   Pending,
   InProgress,
   Success,
   Failure,
}
