/*
 * Trigger template visited with one data item, given as a name-to-value map, plus optional
 * parameters.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template
{
    public interface IDataItemWorkflowTriggerTemplate : IWorkflowTriggerTemplate
    {
        Task Visit(IDictionary<string, object?> dataItem, IDictionary<string, object?>? parameters);
    }
}
