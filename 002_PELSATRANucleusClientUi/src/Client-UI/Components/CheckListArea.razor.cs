/*
 * Keeps a draft checklist entry (text plus checked flag) and appends it to the bound Items
 * collection when Enter is pressed or AddItem is called. It then resets the draft, and RemoveItem
 * deletes a given entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class CheckListArea : ComponentBase
    {
        private string _content = "";
        private bool _isChecked = false;
        [Parameter] public ICollection<ChecklistItem> Items { get; set; }
        [Parameter] public EventCallback<ICollection<ChecklistItem>> ItemsChanged { get; set; }

        public void OnEnter(KeyboardEventArgs args)
        {
            if (args.Key == "Enter")
            {
                AddItem();
            }
        }
        public void AddItem()
        {
            // Empty drafts are skipped, so Enter on a blank field adds nothing; text made only of
            // spaces still gets added.
            if (_content != "")
            {
                Items.Add(new ChecklistItem { Content = _content, IsChecked = _isChecked });
                // Clearing the draft after adding stops a second Enter from adding the same text
                // again.
                _content = "";
                _isChecked = false;
            }
        }

        public void RemoveItem(ChecklistItem item)
        {
            // ChecklistItem defines no equality of its own, so removal matches the exact instance,
            // not equal content.
            Items.Remove(item);
        }


        public class ChecklistItem
        {
            public int Id { get; set; }
            public string Content { get; set; } = "";
            public bool IsChecked { get; set; } 
        }
    }
}
