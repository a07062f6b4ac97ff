/*
 * Routable page that shows sagas, optionally filtered by a saga name from the second route,
 * passing that name and the configured tenant code to SagasByName.
 */
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.UI.Components.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;

namespace TELTATRO.Messaging.UI.Components.Pages
{
    [Route("/messaging/sagas")]
    [Route("/messaging/sagas/{SagaName}")]
    public class SagasPage : ComponentBase
    {

        [Parameter]
        public string SagaName { get; set; }

        [Inject]
        private IOptions<MessagingBlickConfiguration> Options { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenComponent(0, typeof(SagasByName));
            // SagaName is null on the bare /messaging/sagas route, and that null is passed on as
            // the filter.
            builder.AddAttribute(1, "FilterBySagaName", SagaName);
            builder.AddAttribute(2, "TenantCode", Options.Value.TenantCode);
            builder.CloseComponent();
        }
    }
}
