// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): the loading screen shown while a
// page fetches its data.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PELSATRA.Blazor.UI.Siemens;

public class SplashScreen : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, "AlignItems", AlignItems.Center);
        builder.AddAttribute(2, "Justify", Justify.Center);
        builder.AddAttribute(3, "Style", "height: 60vh");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<Siemens_Logo>(5);
            stack.AddAttribute(6, "Height", "80px");
            stack.CloseComponent();
            stack.OpenComponent<MudProgressLinear>(7);
            stack.AddAttribute(8, "Color", Color.Primary);
            stack.AddAttribute(9, "Indeterminate", true);
            stack.AddAttribute(10, "Style", "width: 240px");
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
