/*
 * Tracks which saga task nodes at a given nesting level are shown expanded, and toggles membership
 * in expandedItems per node.
 */
using TELTATRO.Messaging.Core.Workflow.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Syncfusion.Blazor.Grids;
using TELTATRO.Common;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Messaging.Core;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Commands;
using TELTATRO.Messaging.UI.Components;

namespace TELTATRO.Messaging.UI.Components;

public partial class SagasByName : ComponentBase
{
    [Parameter] public List<SagaTaskConfiguration> nodes { get; set; } = new();
    [Parameter] public int level { get; set; } = 0;

    public List<SagaTaskConfiguration> expandedItems = new();

    public void handleExpand(SagaTaskConfiguration node)
    {
        // Clicking a node once adds it and clicking it again removes it. Matching uses the node
        // type's equality.
        if(expandedItems.Contains(node))
        {
            expandedItems.Remove(node);
            return;
        }

        expandedItems.Add(node);
    }
}
