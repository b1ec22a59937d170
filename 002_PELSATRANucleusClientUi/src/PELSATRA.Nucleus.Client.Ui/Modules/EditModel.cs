/*
 * Declares a generic form component, requiring authorization, for any TInput deriving from
 * BaseInput with a parameterless constructor; it renders nothing itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AutoMapper;
using PELSATRA.Blazor.UI.Generic;

namespace PELSATRA.Nucleus.Client.UI.Modules;
[Authorize]
public class EditModel<TInput> : BaseGenericForm<TInput> 
        where TInput : PELSATRA.BaseInput, new()
{
    /// <summary>
    /// Because this override never calls the base method, no markup is rendered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }
}
