/*
 * Authorized bare layout: it sets up the MudBlazor theme provider with light mode and a new theme
 * instance, then renders the page body inside an error boundary, a layout and a main content area,
 * with no menu or header. The boundary reference captured at render is reset on each parameter
 * change, so a failed page can recover once new content arrives.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.Layouts;

[Authorize]
public class IndexLayout : LayoutComponentBase
{
    bool IsDark { get; set; } = false;
    MudThemeProvider? MudThemeProvider { get; set; }
    MudTheme Theme { get; set; } = new RenlaViaTheme();
    bool _drawerOpen = true;
    void DrawerToggle()
    {
        _drawerOpen = !_drawerOpen;
    }

    ErrorBoundary? ErrorBoundary { get; set; }

    [Inject] private SessionState SessionState { get; set; } = null!;

    /// <summary>
    /// Recover clears a boundary's error state when the layout receives new parameters, such as the
    /// next page body; before the first render the reference is still null, hence the
    /// null-conditional call.
    /// </summary>
    protected override void OnParametersSet()
    {
        ErrorBoundary?.Recover();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddAttribute(1, "IsDarkMode", false);
        builder.AddAttribute(2, "Theme", new RenlaViaTheme());
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<ErrorBoundary>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(boundaryBuilder =>
        {
            boundaryBuilder.OpenComponent<MudLayout>(6);
            boundaryBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(layoutBuilder =>
            {
                layoutBuilder.OpenComponent<MudMainContent>(8);
                layoutBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.AddContent(10, Body);
                }));
                layoutBuilder.CloseComponent();
            }));
            boundaryBuilder.CloseComponent();
        }));
        // The capture runs after render and stores the boundary instance that OnParametersSet
        // uses.
        builder.AddComponentReferenceCapture(11, value => ErrorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }
}
