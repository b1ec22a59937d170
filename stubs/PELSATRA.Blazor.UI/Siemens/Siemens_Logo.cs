// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): the company logo component.
// The logo artwork is not part of this tree, so the stand-in shows the application's name in its place.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PELSATRA.Blazor.UI.Siemens;

public class Siemens_Logo : ComponentBase
{
    [Parameter] public string Height { get; set; } = "40px";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "siemens-logo");
        builder.AddAttribute(2, "style", $"height: {Height}; display: flex; align-items: center; font-weight: 700; font-size: calc({Height} * 0.5); letter-spacing: 0.05em;");
        builder.AddContent(3, "PELSATRA Nucleus");
        builder.CloseElement();
    }
}
