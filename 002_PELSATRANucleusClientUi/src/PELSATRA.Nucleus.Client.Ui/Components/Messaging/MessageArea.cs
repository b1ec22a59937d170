/*
 * Renders a message feed as a MudBlazor layout built by hand in BuildRenderTree: an optional
 * filter menu, a scrollable list of messages, a toggle button and a collapsible composer. The
 * parent supplies the messages through Messages, and each render filters them using two flags:
 * ShowSystemMessages, which is a parameter, and _showUserMessage, which is private. Both flags are
 * flipped by the menu buttons. Sending builds a MessageInput from the composer text and the Id of
 * the injected SessionState's current user, then passes it to the parent through AddMessage. The
 * component never adds the message to the list itself, so the feed changes only when the parent
 * supplies new Messages.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public class MessageArea : ComponentBase
    {
        /// <summary>
        /// Raw SVG path markup used as the content of icons; the toggle button switches between
        /// this one and ExpandLessIcon.
        /// </summary>
        private const string ExpandMoreIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7.41 8.59L12 13.17l4.59-4.58L18 10l-6 6-6-6 1.41-1.41z\"/>";
        private const string ExpandLessIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41L12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>";
        private const string SendIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>";
        /// <summary>
        /// Custom format with month and day without leading zeros and a 24-hour clock. The "/" is
        /// replaced by the current culture's date separator.
        /// </summary>
        private const string DateFormat = "M/d/yyyy HH:mm";

        /// <summary>
        /// Receives the MessageInput built by AddNewMessage; the parent decides how to store it and
        /// how to refresh Messages.
        /// </summary>
        [Parameter]
        public EventCallback<MessageInput> AddMessage { get; set; }

        /// <summary>
        /// Enumerated on every render with no null check, so it must be set before the first
        /// render.
        /// </summary>
        [Parameter]
        public IEnumerable<MessageViewModel> Messages { get; set; }

        /// <summary>
        /// Also flipped locally by the System button. If a parent re-render supplies this parameter
        /// again, it replaces the local toggle.
        /// </summary>
        [Parameter]
        public bool ShowSystemMessages { get; set; } = true;

        /// <summary>
        /// Hides only the filter buttons; the two filter flags still apply to the list.
        /// </summary>
        [Parameter]
        public bool ShowMenu { get; set; } = true;

        /// <summary>
        /// Two-way bound to the text field through Value and ValueChanged. Because Immediate is
        /// set, it updates on each keystroke, which keeps the Send button's Disabled state current.
        /// </summary>
        private string _newMessageContent = string.Empty;
        /// <summary>
        /// Drives both the toggle button's state and whether the composer is rendered.
        /// </summary>
        private bool _showAddMessage = true;
        /// <summary>
        /// Private, so only the User menu button changes it; the parent cannot set it.
        /// </summary>
        private bool _showUserMessage = true;

        [Inject]
        private SessionState SessionState { get; set; }

        /// <summary>
        /// Does nothing when there is no current user, and the typed text is then kept. Otherwise
        /// it hands the text and the user's Id to the parent and clears the composer.
        /// </summary>
        public void AddNewMessage()
        {
            if (SessionState.CurrentUser != null)
            {
                var messageInput = new MessageInput() { Content = _newMessageContent, OwnerId = SessionState.CurrentUser.Id };

                // The returned task is not awaited, so the text is cleared as soon as the handler
                // starts, not after it finishes.
                AddMessage.InvokeAsync(messageInput);
                _newMessageContent = String.Empty;
            }
        }

        /// <summary>
        /// Sequence numbers are fixed literals that the diffing algorithm matches against each
        /// source location. Keep them constant and increasing when editing; gaps such as 13 or 37
        /// do no harm.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ShowMenu)
            {
                builder.OpenComponent<MudStack>(0);
                builder.AddAttribute(1, "Class", "pt-1");
                builder.AddAttribute(2, "Row", true);
                builder.AddAttribute(3, "Spacing", 0);
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudButton>(5);
                    menu.AddAttribute(6, "Class", "rounded-0");
                    menu.AddAttribute(7, "FullWidth", true);
                    menu.AddAttribute(8, "Variant", Variant.Filled);
                    // Filled red while system messages are shown, dark while they are hidden; the
                    // User button follows the same pattern with the primary colour.
                    menu.AddAttribute(9, "Color", ShowSystemMessages ? Color.Error : Color.Dark);
                    // Because the callback is created with this as receiver, the component
                    // re-renders after the click and the list is filtered again.
                    menu.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSystemMessages = !ShowSystemMessages));
                    menu.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "System")));
                    menu.CloseComponent();

                    menu.OpenComponent<MudButton>(14);
                    menu.AddAttribute(15, "Class", "rounded-0");
                    menu.AddAttribute(16, "FullWidth", true);
                    menu.AddAttribute(17, "Variant", Variant.Filled);
                    menu.AddAttribute(18, "Color", _showUserMessage ? Color.Primary : Color.Dark);
                    menu.AddAttribute(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showUserMessage = !_showUserMessage));
                    menu.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "User")));
                    menu.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Scrolls within 65% of the viewport height rather than growing the page.
            builder.OpenComponent<MudList<string>>(22);
            builder.AddAttribute(23, "Class", "overflow-auto");
            builder.AddAttribute(24, "Style", "max-height: 65vh;");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(list =>
            {
                // Each message passes at most one of the two checks below, because they test
                // IsSystemMessage in opposite ways. With both flags off, the list renders empty.
                foreach (var message in Messages)
                {
                    if (message.IsSystemMessage && ShowSystemMessages)
                    {
                        // System messages share sequence numbers across loop iterations; this
                        // works because each item comes from the same code location.
                        list.OpenComponent<MudListItem<string>>(26);
                        list.AddAttribute(27, "Class", "mb-1 border-r-4 border-l-4 border-solid mud-border-error");
                        list.AddAttribute(28, "Style", "background: " + Colors.Gray.Lighten3 + ";");
                        list.AddAttribute(29, "Dense", (bool?)true);
                        list.AddAttribute(30, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudText>(31);
                            item.AddAttribute(32, "Typo", Typo.body1);
                            item.AddAttribute(33, "Align", Align.Center);
                            item.AddAttribute(34, "Color", Color.Error);
                            item.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "System Message")));
                            item.CloseComponent();

                            item.OpenComponent<MudText>(38);
                            item.AddAttribute(39, "Typo", Typo.subtitle2);
                            item.AddAttribute(40, "Align", Align.Center);
                            // CreatedOn is converted with ToLocalTime, which uses the time zone of
                            // the process running the component.
                            item.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, message.CreatedOn.ToLocalTime().ToString(DateFormat))));
                            item.CloseComponent();

                            item.OpenComponent<MudText>(44);
                            // pre-wrap keeps line breaks entered in the two-line text field, and
                            // break-word wraps long unbroken words instead of overflowing.
                            item.AddAttribute(45, "Style", "white-space:pre-wrap; word-break:break-word");
                            item.AddAttribute(46, "Typo", Typo.body1);
                            item.AddAttribute(47, "Align", Align.Center);
                            item.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, message.Content)));
                            item.CloseComponent();
                        }));
                        list.CloseComponent();
                    }

                    // User messages show the owner's full name, the time and the content, with a
                    // primary-coloured left border and left-aligned text.
                    if (!message.IsSystemMessage && _showUserMessage)
                    {
                        list.OpenComponent<MudListItem<string>>(50);
                        list.AddAttribute(51, "Class", "mb-1 border-l-4 mud-border-primary");
                        list.AddAttribute(52, "Dense", (bool?)true);
                        list.AddAttribute(53, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudText>(54);
                            item.AddAttribute(55, "Typo", Typo.body1);
                            item.AddAttribute(56, "Color", Color.Primary);
                            item.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, message.OwnerFullName)));
                            item.CloseComponent();

                            item.OpenComponent<MudText>(60);
                            item.AddAttribute(61, "Typo", Typo.subtitle2);
                            item.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, message.CreatedOn.ToLocalTime().ToString(DateFormat))));
                            item.CloseComponent();

                            item.OpenComponent<MudText>(65);
                            item.AddAttribute(66, "Typo", Typo.body1);
                            item.AddAttribute(67, "Style", "background: " + Colors.Gray.Lighten3 + "; white-space:pre-wrap; word-break:break-word;");
                            item.AddAttribute(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, message.Content)));
                            item.CloseComponent();
                        }));
                        list.CloseComponent();
                    }
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(71);
            builder.AddAttribute(72, "Row", true);
            builder.AddAttribute(73, "Justify", (Justify?)Justify.SpaceAround);
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(toolbar =>
            {
                // The spacer pushes the toggle button to the right end of the row.
                toolbar.OpenComponent<MudSpacer>(75);
                toolbar.CloseComponent();

                toolbar.OpenComponent<MudToggleIconButton>(77);
                toolbar.AddAttribute(78, "Class", "rounded-circle ma-1");
                toolbar.AddAttribute(79, "Icon", ExpandMoreIcon);
                toolbar.AddAttribute(80, "Size", Size.Small);
                toolbar.AddAttribute(81, "Variant", Variant.Filled);
                toolbar.AddAttribute(82, "Color", Color.Primary);
                toolbar.AddAttribute(83, "ToggledIcon", ExpandLessIcon);
                toolbar.AddAttribute(84, "ToggledSize", Size.Small);
                toolbar.AddAttribute(85, "ToggledColor", Color.Primary);
                // While the composer is open, the button shows ExpandLessIcon; clicking it writes
                // the new state back through ToggledChanged.
                toolbar.AddAttribute(86, "Toggled", _showAddMessage);
                toolbar.AddAttribute(87, "ToggledChanged", EventCallback.Factory.Create<bool>(this, value => _showAddMessage = value));
                toolbar.CloseComponent();
            }));
            builder.CloseComponent();

            // When collapsed, the composer is not rendered at all. _newMessageContent keeps its
            // value, so reopening restores the typed text.
            if (_showAddMessage)
            {
                builder.OpenComponent<MudStack>(88);
                builder.AddAttribute(89, "Class", "pa-2 ma-2");
                builder.AddAttribute(90, "ChildContent", (RenderFragment)(input =>
                {
                    input.OpenComponent<MudTextField<string>>(91);
                    input.AddAttribute(92, "Placeholder", "Enter your message here..");
                    input.AddAttribute(93, "FullWidth", true);
                    input.AddAttribute(94, "Lines", 2);
                    input.AddAttribute(95, "Immediate", true);
                    input.AddAttribute(96, "Style", "background: " + Colors.Gray.Lighten3 + ";");
                    // Value and ValueChanged form the manual binding that a bind directive would
                    // otherwise generate.
                    input.AddAttribute(97, "Value", _newMessageContent);
                    input.AddAttribute(98, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newMessageContent = value));
                    input.CloseComponent();

                    input.OpenComponent<MudButton>(100);
                    input.AddAttribute(101, "EndIcon", SendIcon);
                    input.AddAttribute(102, "FullWidth", true);
                    // Disabled only for null or empty text; text made only of whitespace still
                    // enables sending.
                    input.AddAttribute(103, "Disabled", string.IsNullOrEmpty(_newMessageContent));
                    input.AddAttribute(104, "Variant", Variant.Filled);
                    input.AddAttribute(105, "Color", Color.Primary);
                    // Passes the parameterless method as the click handler; the click's
                    // MouseEventArgs is ignored.
                    input.AddAttribute(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewMessage));
                    input.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, "Send")));
                    input.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
    }
}
