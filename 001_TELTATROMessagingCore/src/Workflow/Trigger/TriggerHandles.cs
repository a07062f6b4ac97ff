/*
 * Trigger points before and after add, update and delete, plus filtered incoming and outgoing;
 * Unknown is zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace TELTATRO.Messaging.Core.Workflow.Trigger;

public enum TriggerHandles
{
   Unknown = 0,
   Adding,
   Added,
   Updating,
   Updated,
   Deleting,
   Deleted,
   FilteredIncoming,
   FilteredOutgoing,
}
