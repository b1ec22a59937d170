/*
 * Declares the inputs of a permission-based view: a permissions list, the Authorized and
 * NotAuthorized fragments, a flag for an unauthorized message, and the injected SessionState.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class PermissionsView
    {
        [Parameter] public bool DisplayUnauthorizedMessage { get; set; }            
        [Parameter] public RenderFragment Authorized { get; set; } 
        [Parameter] public RenderFragment NotAuthorized { get; set; } 
        [Parameter] public IEnumerable<Permissions> Permissions { get; set; }
        [Inject] public SessionState SessionState { get; set; }
    }
}
