/*
 * Trigger template visited with a typed data item and optional parameters.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger.Template
{
    public interface IDataModelWorkflowTriggerTemplate : IWorkflowTriggerTemplate
    {
        Task Visit<T>(T dataItem, IDictionary<string, object?>? parameters);
    }
}
