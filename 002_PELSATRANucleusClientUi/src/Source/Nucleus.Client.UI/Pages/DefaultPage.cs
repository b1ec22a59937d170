/*
 * Catch-all authorized page that sorts the requested route into an add, edit, single-item or table
 * form and calls the matching builder each time parameters are set. Rendering shows a "nothing
 * here" text whenever none of the four type fields is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace PELSATRA.Nucleus.Client.UI.Pages;
[Route("/{*pageRoute}")]
[Authorize]
public class DefaultPage : ComponentBase
{
    [Parameter]
    public string PageRoute { get; set; }

    [CascadingParameter] public SessionState SessionState { get; set; }

    [Inject]
    NavigationManager NavigationManager { get; set; }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // A root URL leaves PageRoute null, so it is replaced with an empty string before Split
        // and the regex tests run.
        var pageRoute = PageRoute ?? "";

        var type = pageRoute.Split("/").FirstOrDefault() ?? "";

        // Add is tested before Edit by substring on the first segment, so a segment containing
        // both goes to add.
        if (type.Contains("Add"))
        {
            CreateAddType();

            return;
        }

        if (type.Contains("Edit"))
        {
            CreateEditType();

            return;
        }

        // Matches one word segment, a slash and digits, e.g. "Orders/15", but not "Orders/15/x".
        if (Regex.Match(pageRoute, @"^\w+[/]\d+$").Success)
        {
            CreateSingleType();

            return;
        }

        // An empty route fails this pattern, since \w+ needs at least one character.
        if (Regex.Match(pageRoute, @"^\w+$").Success)
        {
            CreateTableType();

            return;
        }
    }
    Dictionary<string,object> parameters = new();
    Type addType;
    Type editType;
    Type singleType;
    Type tableType;
    void CreateAddType()
    {
    }
    void CreateEditType()
    {

    }
    void CreateSingleType()
    {

    }

    void CreateTableType()
    {

    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if(addType == null && editType == null && singleType == null && tableType == null)
        {
            __builder.OpenComponent<MudText>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(2, "Nothing is at this address.");
            }));
            __builder.CloseComponent();
        }
    }
}
