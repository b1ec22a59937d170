/*
 * Renders nothing and navigates to URI every time parameters are set, so a new URI triggers a
 * fresh navigation.
 */
using Microsoft.AspNetCore.Components;
using AuthorizeAttribute = Microsoft.AspNetCore.Authorization.AuthorizeAttribute;

namespace PELSATRA.Nucleus.Client.UI.Shared;

[Authorize]
public class Redirect : ComponentBase
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
	}
	
	[Inject]
	NavigationManager Navigation { get; set; }
	
	[Parameter]
	public string URI { get; set; }

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
		// Passing false keeps the move inside the client router instead of forcing a full page
		// load.
		Navigation.NavigateTo(URI, false);
	}
}
