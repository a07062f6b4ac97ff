/*
 * Routable page at /messaging/jobs whose whole content is one HangfireJobConfigurations component,
 * rendered with no parameters.
 */
using TELTATRO.Messaging.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;

namespace TELTATRO.Messaging.UI.Components.Pages
{
    [Route("/messaging/jobs")]
    public class JobsPage : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenComponent(0, typeof(HangfireJobConfigurations));
            builder.CloseComponent();
        }
    }
}
