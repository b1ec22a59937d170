/*
 * Keeps a bound list of file links. Text typed into _newLink becomes a new FileLink on Enter or
 * through AddLink, and the field is then cleared. RemoveLink deletes a given entry from the same
 * Links collection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NLog;
using PELSATRA.Nucleus.Client.UI.Services;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class FileLinks
    {
        [Parameter] public ICollection<FileLink> Links { get; set; }

        [Parameter] public EventCallback<ICollection<FileLink>> LinksChanged { get; set; }
        public string _newLink = "";
        MudTextField<string> _textField, _currentTextField;

        private Logger _logger = LogManager.GetCurrentClassLogger();

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
        }

        public void AddLink()
        {
            // Empty text is skipped, so Enter on an empty field adds nothing; text made only of
            // spaces is still added.
            if (_newLink != "")
            {
                Links.Add(new FileLink { Link = _newLink});
                _newLink = "";
            }
        }

        public void RemoveLink(FileLink link)
        {
            // FileLink defines no equality of its own, so this removes the exact instance passed
            // in, not one with the same Link text.
            Links.Remove(link);
        }

        private void EditCommited(FileLink link)
        {
            
        }
        
        public void OnEnter(KeyboardEventArgs args)
        {
            if(args.Key == "Enter")
            {
                AddLink();
            }
        }

        public class FileLink
        {
            public string Link { get; set; } = "";
        }
    }


}
