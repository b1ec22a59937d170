/*
 * Handles the /workrequests route for authorized users by rendering only the shared Redirect
 * component, passing /workrequests/archive as its URI attribute.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest
{
    [Route("/workrequests")]
    [Authorize]
    public class TaskingRedirect : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers 0 and 1 let Blazor's diffing match frames between renders, so they
            // must stay fixed literals.
            __builder.OpenComponent<PELSATRA.Nucleus.Client.UI.Shared.Redirect>(0);
            __builder.AddAttribute(1, "URI", "/workrequests/archive");
            __builder.CloseComponent();
        }
    }
}
