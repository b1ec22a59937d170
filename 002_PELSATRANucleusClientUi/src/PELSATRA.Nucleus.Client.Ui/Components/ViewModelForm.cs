/*
 * Declares an authorization-gated form component for any class TModel with a parameterless
 * constructor; it takes all behavior from BaseGenericForm and renders only a fixed heading, never
 * showing model data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Services;

namespace PELSATRA.Nucleus.Client.UI.Components;

[Authorize]
public class ViewModelForm<TModel> : BaseGenericForm<TModel> where TModel : class, new()
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h3>ViewModelForm</h3>");
    }

}
