/*
 * Renders a drawer with an admin navigation link, but only when the cascaded SessionState reports
 * Admin permissions. The drawer uses the mini variant, docked at the end side, and expands while
 * hovered. It holds a nav menu with a single Users link to admin/users. The drawer's open state
 * lives in IsOpen, which is bound both ways through Open and OpenChanged. SessionState is read on
 * every render, so an ancestor must cascade it.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;
using PELSATRA.Nucleus.Authorization;
using AuthorizeAttribute = Microsoft.AspNetCore.Authorization.AuthorizeAttribute;

namespace PELSATRA.Nucleus.Client.UI.Shared;

[Authorize]
public class AdminNavMenu : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
		// When this check fails nothing is rendered at all, so non-admins get an empty component
		// rather than a hidden drawer.
		if (SessionState.HasPermissions(Roles.Admin))
		{
			// The sequence numbers 0 to 16 must stay fixed and unique within this method so that
			// Blazor can diff one render against the next.
			__builder.OpenComponent<MudDrawer>(0);
			__builder.AddAttribute(1, "ClipMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DrawerClipMode>(DrawerClipMode.Docked));
			__builder.AddAttribute(2, "Anchor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Anchor>(Anchor.End));
			__builder.AddAttribute(3, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DrawerVariant>(DrawerVariant.Mini));
			__builder.AddAttribute(4, "OpenMiniOnHover", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
			__builder.AddAttribute(5, "Open", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsOpen));
			// Writing the drawer's new state back into IsOpen means the next render passes Open
			// the drawer's own value instead of an older one.
			__builder.AddAttribute(6, "OpenChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>((object)this, (Action<bool>)delegate(bool __value)
			{
				IsOpen= __value;
			}, IsOpen))));
			__builder.AddAttribute(7, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
			{
				__builder2.OpenComponent<MudNavMenu>(8);
				__builder2.AddAttribute(9, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
				{
					__builder3.OpenComponent<MudNavLink>(10);
					__builder3.AddAttribute(11, "IconColor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Color>(Color.Inherit));
					// Prefix matching marks the link active for admin/users and for any deeper
					// path, such as admin/users/5.
					__builder3.AddAttribute(12, "Match", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<NavLinkMatch>(NavLinkMatch.Prefix));
					__builder3.AddAttribute(13, "Href", (object)"admin/users");
					// The icon string is handed to MudNavLink as is.
					__builder3.AddAttribute(14, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z\"/><path d=\"M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z\"/></g></g>"));
					__builder3.AddAttribute(15, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4)
					{
						__builder4.AddContent(16, "Users");
					});
					__builder3.CloseComponent();
				});
				__builder2.CloseComponent();
			});
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// This is not a parameter, so only the drawer's OpenChanged callback changes it; it starts
	/// false, so the drawer starts closed.
	/// </summary>
	private bool IsOpen { get; set; }
	
	[CascadingParameter]
	public SessionState SessionState { get; set; }
}
