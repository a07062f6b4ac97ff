/*
 * Points at which a trigger can act: before and after add, update and delete, on filtered incoming
 * or outgoing data, or unknown.
 */
namespace TELTATRO.Messaging.Core.Workflow.Trigger
{
    public enum TriggerHandles
    {
        Unknown,
        Adding,
        Added,
        Updating,
        Updated,
        Deleting,
        Deleted,
        FilteredIncoming,
        FilteredOutgoing
    }
}
