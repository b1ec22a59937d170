/*
 * Renders a Blazor component whose output is a single fixed heading, built by hand instead of from
 * markup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs
{
    [Authorize]
    public class PurchaseOrder : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence 0 labels this frame so Blazor can diff renders.
            builder.AddMarkupContent(0, "<h3>PurchaseOrder</h3>");
        }
    }
}
