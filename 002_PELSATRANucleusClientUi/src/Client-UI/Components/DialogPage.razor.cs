/*
 * Wraps dialog content and action fragments and closes the cascaded MudBlazor dialog with a
 * result. TryClose returns false, without closing anything, when no dialog instance was cascaded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class DialogPage
    {
        [CascadingParameter] public MudDialogInstance MudDialog { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        [Parameter] public RenderFragment Actions { get; set; }

        public bool TryClose(DialogResult result)
        {
            MudDialog?.Close(result);
            return MudDialog != null;
        }
    }
}
