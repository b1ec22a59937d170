/*
 * Renders the app shell: theme, dialog and snackbar providers at the top level, then an error
 * boundary holding a cascaded session state and the layout content. The content step reads the
 * session's current user and chooses between a full-screen notice for a disabled account, a notice
 * for one particular status, or the navigation menu, a header bar and the page body. The header
 * text is derived from the current relative path. As in the index layout, the boundary reference
 * captured at render is recovered on each parameter change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Siemens;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Shared;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.Layouts;

[Authorize]
public class MainLayout : LayoutComponentBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    bool IsDark { get; set; } = false;
    MudThemeProvider? MudThemeProvider { get; set; }
    MudTheme Theme { get; set; } = new RenlaViaTheme();
    bool _drawerOpen = true;
    void DrawerToggle()
    {
        _drawerOpen = !_drawerOpen;
    }

    ErrorBoundary? ErrorBoundary { get; set; }

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private SessionState SessionState { get; set; } = null!;

    /// <summary>
    /// Resets an errored boundary on each parameter change, e.g. when navigation supplies a new
    /// Body, so the next page shows instead of the error; the reference is null until the first
    /// render.
    /// </summary>
    protected override void OnParametersSet()
    {
        ErrorBoundary?.Recover();
    }

    /// <summary>
    /// Maps the current location to header text: first an exact match on the relative path with its
    /// query string included, then substring checks for detail pages, and otherwise an empty
    /// string.
    /// </summary>
    private string GetHeaderText()
    {
        // The base-relative path has no leading slash, so one is prepended to match the table; for
        // example a location ending in workrequests/archive?self=true becomes
        // /workrequests/archive?self=true and yields Requests assigned to you.
        var path = "/" + NavigationManager.ToBaseRelativePath(NavigationManager.Uri);

        var switchPath = path switch
        {
            "/workrequests/archive" => "Archive of all work requests",
            "/manufacturing/workrequests/archive" => "Archive of all work requests",
            "/manufacturing/jobs/archive" => "Archive of all jobs",
            "/workrequests/new" => "Create a request",
            "/manufacturing/jobs/new" => "Create a job",
            "/workrequests/types" => "Archive of all work request types",
            "/workrequests/tasks/archive" => "Archive of all tasks",
            "/manufacturing/workrequests/tasks/archive" => "Archive of all tasks",
            "/workrequests/archive?self=true" => "Requests assigned to you",
            "/manufacturing/workrequests/archive?self=true" => "Requests assigned to you",
            "/manufacturing/jobs/archive?self=true" => "Jobs assigned to you",
            "/workrequests/tasks/archive?self=true" => "Tasks assigned to you",
            "/manufacturing/workrequests/tasks/archive?self=true" => "Tasks assigned to you",
            "/workrequests/tasks/new" => "Create a task",
            "/manufacturing/tasks/new" => "Create a task",
            "/manufacturing/tasks/duplicated" => "Duplicate a task",
            "/workrequests/tasks/duplicate" => "Duplicate a task",
            "/workrequests/duplicate" => "Duplicate a work request",
            "/manufacturing/jobs/duplicated" => "Duplicate a job",
            _ => ""
        };

        // Every mapped value is non-empty, so an empty result means no exact match and the
        // substring rules run.
        if (switchPath != "")
        {
            return switchPath;
        }

        // Detail pages extend an archive path; for example /workrequests/archive/42 has no exact
        // entry, misses the first two checks and returns View work request. Manufacturing paths
        // such as /manufacturing/workrequests/tasks/archive/7 match too, since only containment is
        // tested. Any other path keeps the empty string.
        if (path.Contains("/workrequests/tasks/archive"))
        {
            switchPath = "View task";
        }
        else if (path.Contains("/workrequests/types"))
        {
            switchPath = "View work request type";
        }
        else if (path.Contains("/workrequests/archive"))
        {
            switchPath = "View work request";
        }

        return switchPath;
    }

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to diff renders; each stays unique
    /// across this method and the fragments in RenderLayoutContent, which is why the boundary
    /// capture uses 62 after the content's 20 to 61.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The providers sit outside the error boundary, so a failing page body does not remove
        // themes, dialogs or snackbars.
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddAttribute(1, "IsDarkMode", IsDark);
        builder.AddAttribute(2, "Theme", Theme);
        builder.AddComponentReferenceCapture(3, value => MudThemeProvider = (MudThemeProvider)value);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        // Default dialog options: not full width, extra-small maximum width, and closing on a
        // backdrop click or the Escape key.
        builder.OpenComponent<MudDialogProvider>(5);
        builder.AddAttribute(6, "FullWidth", (bool?)false);
        builder.AddAttribute(7, "MaxWidth", (MaxWidth?)MaxWidth.ExtraSmall);
        builder.AddAttribute(8, "BackdropClick", (bool?)true);
        builder.AddAttribute(9, "CloseOnEscapeKey", (bool?)true);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n");
        builder.OpenComponent<MudSnackbarProvider>(11);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n\n");
        builder.OpenComponent<ErrorBoundary>(13);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(boundaryBuilder =>
        {
            // Cascades the injected session state, so descendants can receive it as a cascading
            // parameter without injecting it themselves.
            boundaryBuilder.OpenComponent<CascadingValue<SessionState>>(15);
            boundaryBuilder.AddAttribute(16, "Value", SessionState);
            boundaryBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(cascadeBuilder =>
            {
                cascadeBuilder.OpenComponent<MudLayout>(18);
                // The method group becomes a RenderFragment, so it runs on each render of this
                // fragment and reads the current user at that time.
                cascadeBuilder.AddAttribute(19, "ChildContent", (RenderFragment)RenderLayoutContent);
                cascadeBuilder.CloseComponent();
            }));
            boundaryBuilder.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(62, value => ErrorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Chooses the shell by the current user; the checks run in order and the first two return
    /// early, so a blocked user never gets the menu or the page body.
    /// </summary>
    private void RenderLayoutContent(RenderTreeBuilder builder)
    {
        // The null-conditional with == true treats a missing user as not disabled. A user who is
        // both disabled and in status 20 sees this message, because it is checked first.
        if (SessionState.CurrentUser?.IsDisabled == true)
        {
            builder.OpenComponent<MudStack>(20);
            builder.AddAttribute(21, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddAttribute(22, "Justify", (Justify?)Justify.Center);
            builder.AddAttribute(23, "Style", "width: 100vw; height: 100vh;");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<Siemens_Logo>(25);
                stackBuilder.AddAttribute(26, "Height", "200px");
                stackBuilder.CloseComponent();
                stackBuilder.AddMarkupContent(27, "\n                    ");
                stackBuilder.OpenComponent<MudText>(28);
                stackBuilder.AddAttribute(29, "Align", Align.Center);
                stackBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(31, "Your account has been disabled.");
                }));
                stackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Same full-screen layout as the disabled notice but with the temporary message; it is
        // reached only when IsDisabled is not true.
        if (SessionState.CurrentUser?.StatusId == 20)
        {
            builder.OpenComponent<MudStack>(32);
            builder.AddAttribute(33, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddAttribute(34, "Justify", (Justify?)Justify.Center);
            builder.AddAttribute(35, "Style", "width: 100vw; height: 100vh;");
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<Siemens_Logo>(37);
                stackBuilder.AddAttribute(38, "Height", "200px");
                stackBuilder.CloseComponent();
                stackBuilder.AddMarkupContent(39, "\n                    ");
                stackBuilder.OpenComponent<MudText>(40);
                stackBuilder.AddAttribute(41, "Align", Align.Center);
                stackBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(43, "Your account has been temporarily disabled. Please contact an HR representative for more information.");
                }));
                stackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // With no user there is no navigation menu, no header bar and no my-5 margin on the
        // container, yet the page body still renders.
        if (SessionState.CurrentUser != null)
        {
            builder.OpenComponent<NavMenu>(44);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudMainContent>(45);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            if (SessionState.CurrentUser != null)
            {
                contentBuilder.OpenComponent<MudPaper>(47);
                contentBuilder.AddAttribute(48, "Class", "pa-3");
                contentBuilder.AddAttribute(49, "MinHeight", "48px");
                contentBuilder.AddAttribute(50, "Width", "100%");
                contentBuilder.AddAttribute(51, "Square", true);
                contentBuilder.AddAttribute(52, "ChildContent", (RenderFragment)(paperBuilder =>
                {
                    paperBuilder.OpenComponent<MudText>(53);
                    paperBuilder.AddAttribute(54, "Color", Color.Primary);
                    paperBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        // The header text is recomputed from the location on each render of this
                        // fragment.
                        textBuilder.AddContent(56, GetHeaderText());
                    }));
                    paperBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();
            }

            contentBuilder.OpenComponent<MudContainer>(57);
            contentBuilder.AddAttribute(58, "MaxWidth", MaxWidth.False);
            contentBuilder.AddAttribute(59, "Class", SessionState.CurrentUser != null ? "my-5" : "");
            contentBuilder.AddAttribute(60, "ChildContent", (RenderFragment)(containerBuilder =>
            {
                containerBuilder.AddContent(61, Body);
            }));
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
