using Microsoft.AspNetCore.Components;
using TELTATRO.Messaging.Core.Workflow;

namespace TELTATRO.Messaging.UI.Components;

public partial class OneSaga
{
    /// <summary>The saga whose details and tasks are shown.</summary>
    [Parameter] public Saga Saga { get; set; }
}
