/*
 * A trigger template visited once per data item, where the item is a name-value dictionary passed
 * alongside separate parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template;

public interface IDataItemWorkflowTriggerTemplate
   : IWorkflowTriggerTemplate
{
   Task Visit(IDictionary<string, object> dataItem, IDictionary<string, object> parameters);
}
