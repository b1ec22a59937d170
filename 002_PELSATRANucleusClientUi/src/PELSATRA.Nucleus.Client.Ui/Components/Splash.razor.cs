/*
 * Shows a loading screen for authorized users: a centered column filling most of the viewport
 * holds a logo above an indeterminate progress bar.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PELSATRA.Blazor.UI.Siemens;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class Splash : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Each integer argument is the render sequence number Blazor uses to diff frames, so
            // each call site keeps a fixed number and the numbers rise in source order.
            __builder.OpenComponent<MudStack>(0);
            __builder.AddAttribute(1, "AlignItems", ((AlignItems?)(AlignItems.Center)));
            __builder.AddAttribute(2, "Justify", ((Justify?)(Justify.Center)));
            // The 90vh height, together with centered alignment and justify, places the logo and
            // bar in the vertical middle of the screen.
            __builder.AddAttribute(3, "Style", "width: 100%; height: 90vh;");
            __builder.AddAttribute(4, "ChildContent", ((RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<Siemens_Logo>(5);
                __builder2.AddAttribute(6, "Height", "200px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(7, "\n    ");
                __builder2.OpenComponent<MudProgressLinear>(8);
                __builder2.AddAttribute(9, "Color", Color.Primary);
                __builder2.AddAttribute(10, "Indeterminate", true);
                __builder2.AddAttribute(11, "Class", "my-1");
                __builder2.AddAttribute(12, "Style", "width: 50%;");
                __builder2.CloseComponent();
            })));
            __builder.CloseComponent();
        }
    }
}
