/*
 * Like the data-item template, but visits a typed model object of any T together with parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template;

public interface IDataModelWorkflowTriggerTemplate
   : IWorkflowTriggerTemplate
{
   Task Visit<T>(T dataItem, IDictionary<string, object> parameters);
}
