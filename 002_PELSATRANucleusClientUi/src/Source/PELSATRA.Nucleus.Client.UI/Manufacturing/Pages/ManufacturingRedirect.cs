/*
 * Answers the authorized /manufacturing route by rendering only the shared Redirect component,
 * with its URI parameter set to the jobs archive path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

[Route("/manufacturing")]
[Authorize]
public class ManufacturingRedirect : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 and 1 stay constant so render diffing can match these frames across
        // renders.
        __builder.OpenComponent<global::PELSATRA.Nucleus.Client.UI.Shared.Redirect>(0);
        __builder.AddAttribute(1, "URI", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("/manufacturing/jobs/archive"));
        __builder.CloseComponent();
    }
}
