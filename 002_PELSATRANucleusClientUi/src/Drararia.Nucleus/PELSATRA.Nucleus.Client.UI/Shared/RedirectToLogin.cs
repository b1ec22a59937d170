/*
 * Renders nothing and, on first initialization, sends the user to the login page with a returnUrl.
 */
using Microsoft.AspNetCore.Components;
using AuthorizeAttribute = Microsoft.AspNetCore.Authorization.AuthorizeAttribute;

namespace PELSATRA.Nucleus.Client.UI.Shared;

[Authorize]
public class RedirectToLogin : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
	}

	[Inject]
	NavigationManager Navigation { get; set; }
	
	[Parameter]
	public string URI { get; set; } = "";

	protected override void OnInitialized()
	{
		// A null or empty URI falls back to the current address, so login returns the user to this
		// page.
		if (string.IsNullOrEmpty(URI))
			URI = Navigation.Uri;
		
		// Escaping stops the return address's own query from merging with the login query.
		Navigation.NavigateTo("authentication/login?returnUrl=" + System.Uri.EscapeDataString(URI), false);
	}
}
