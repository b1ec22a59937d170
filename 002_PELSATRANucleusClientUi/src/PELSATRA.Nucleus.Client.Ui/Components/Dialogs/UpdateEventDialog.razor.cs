/*
 * Renders a MudBlazor dialog form that edits a scheduled event in place: hours, a start/end range,
 * one project and a list of assigned users. OnInitialized seeds the date picker from the event,
 * then OnInitializedAsync loads projects and users once, and the autocompletes search and label
 * those in-memory lists by id. Each input writes back into the Event parameter, and form
 * validation drives an isValid flag that enables the Save and Approve buttons. Save and Approve
 * close the dialog with that same Event object as the Ok result, while Cancel closes without one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using PELSATRA;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs
{
    /// <summary>
    /// Markup is built by hand, and the renderer diffs on the hard-coded sequence numbers. Each one
    /// must stay a fixed literal at its call site, increasing within its builder, when attributes
    /// are added or moved.
    /// </summary>
    [Authorize]
    public class UpdateEventDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the dialog host that shows this component. Cancel and SaveEvent dereference
        /// it with !, so the component only works when opened as a dialog.
        /// </summary>
        [CascadingParameter]
        private MudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// OnInitialized reads Start and End from this, so it must be set before initialization.
        /// The form writes to this instance as the user edits, and Cancel does not undo those
        /// writes.
        /// </summary>
        [Parameter]
        public ScheduledEventInput Event { get; set; }

        [Inject]
        private IModelService<Project> ProjectService { get; set; } = null!;

        [Inject]
        private IModelService<User> UserService { get; set; } = null!;

        [Inject]
        private SessionState SessionState { get; set; } = null!;


        private bool isLoading = true;
        private MudForm form = null!;
        /// <summary>
        /// Two-way bound to the form's IsValid, so Save and Approve stay disabled until the form
        /// reports valid.
        /// </summary>
        private bool isValid = false;
        /// <summary>
        /// Copy shown by the date picker. OnDateRangeChanged keeps it and Event.Start/End in step.
        /// </summary>
        private DateRange _dateRange = new();
        /// <summary>
        /// Both lists stay empty until OnInitializedAsync fills them, and the search and label
        /// functions read them by id.
        /// </summary>
        private IEnumerable<ProjectViewModel> _projects = Enumerable.Empty<ProjectViewModel>();
        private IEnumerable<UserViewModel> _users = Enumerable.Empty<UserViewModel>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
            builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderDialogActions);
            builder.CloseComponent();
        }

        private void RenderDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudForm>(0);
            builder.AddAttribute(1, "Model", Event);
            // Revalidates the whole form after any field change, so IsValidChanged updates isValid
            // and the buttons' Disabled state follows. FieldChanged only fires after the first
            // render, by which time the reference captured below has been set.
            builder.AddAttribute(2, "FieldChanged", EventCallback.Factory.Create<FormFieldChangedEventArgs>(this, () => form.Validate()));
            builder.AddAttribute(3, "IsValid", isValid);
            builder.AddAttribute(4, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => isValid = value));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(formBuilder =>
            {
                formBuilder.OpenComponent<MudGrid>(0);
                formBuilder.AddAttribute(1, "ChildContent", (RenderFragment)RenderGridContent);
                formBuilder.CloseComponent();
            }));
            // Stores the rendered MudForm for the FieldChanged handler above.
            builder.AddComponentReferenceCapture(6, value => form = (MudForm)value);
            builder.CloseComponent();
        }

        private void RenderGridContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "md", 6);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                // Step 0.25 moves the value in quarter hours, matching what ValidateNumber
                // accepts, and Min sets zero as the lower bound.
                itemBuilder.OpenComponent<MudNumericField<decimal>>(0);
                itemBuilder.AddAttribute(1, "Format", "N2");
                itemBuilder.AddAttribute(2, "Step", 0.25m);
                itemBuilder.AddAttribute(3, "Label", "Hours");
                itemBuilder.AddAttribute(4, "Validation", (object)ValidateNumber);
                itemBuilder.AddAttribute(5, "ErrorText", "Hours need to be in 15 minute increments and have to be greater than 0.");
                itemBuilder.AddAttribute(6, "Min", 0m);
                itemBuilder.AddAttribute(7, "Value", Event.Hours);
                itemBuilder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Event.Hours = value));
                itemBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(4);
            builder.AddAttribute(5, "xs", 12);
            builder.AddAttribute(6, "md", 6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                itemBuilder.OpenComponent<MudDateRangePicker>(0);
                // The picker is bound to _dateRange rather than to Event directly. Clearable false
                // offers no clear button.
                itemBuilder.AddAttribute(1, "DateRange", _dateRange);
                itemBuilder.AddAttribute(2, "Label", "Event Range");
                itemBuilder.AddAttribute(3, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, new Action<DateRange>(OnDateRangeChanged)));
                itemBuilder.AddAttribute(4, "Clearable", false);
                itemBuilder.AddAttribute(5, "Validation", (object)ValidateDate);
                itemBuilder.AddAttribute(6, "ErrorText", "A start and end date need to be picked");
                itemBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(8);
            builder.AddAttribute(9, "xs", 12);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                // The value is a project id, searched and displayed through _projects. Coercion
                // keeps text and id consistent, and emptying the text resets the selected value.
                itemBuilder.OpenComponent<MudAutocomplete<int>>(0);
                itemBuilder.AddAttribute(1, "Clearable", true);
                itemBuilder.AddAttribute(2, "CoerceText", true);
                itemBuilder.AddAttribute(3, "CoerceValue", true);
                itemBuilder.AddAttribute(4, "ResetValueOnEmptyText", true);
                itemBuilder.AddAttribute(5, "SelectValueOnTab", true);
                itemBuilder.AddAttribute(6, "Label", "Project");
                // A null MaxItems lets the popover list every match instead of a capped number.
                itemBuilder.AddAttribute(7, "MaxItems", (int?)null);
                itemBuilder.AddAttribute(8, "Margin", Margin.Dense);
                itemBuilder.AddAttribute(9, "ToStringFunc", (object)new Func<int, string>(ProjectAutoCompleteToString));
                // The cancellation token is ignored because the search only filters a list already
                // in memory.
                itemBuilder.AddAttribute(10, "SearchFunc", (object)new Func<string, CancellationToken, Task<IEnumerable<int>>>((s, _) => ProjectAutoCompleteSearch(s)));
                itemBuilder.AddAttribute(11, "ErrorText", "A user has to be selected.");
                itemBuilder.AddAttribute(12, "Value", Event.ProjectId);
                itemBuilder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Event.ProjectId = value));
                itemBuilder.AddAttribute(14, "ProgressIndicatorInPopoverTemplate", (RenderFragment)RenderLoadingIndicator);
                itemBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(11);
            builder.AddAttribute(12, "xs", 12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                // This picker adds users rather than binding one value. Value is pinned to 0 and
                // each pick is appended to Event.UserIds through ValueAdded, while the chips below
                // show and remove the current selection.
                itemBuilder.OpenComponent<MudAutocomplete<int>>(0);
                itemBuilder.AddAttribute(1, "Clearable", true);
                itemBuilder.AddAttribute(2, "CoerceText", true);
                itemBuilder.AddAttribute(3, "CoerceValue", true);
                itemBuilder.AddAttribute(4, "ResetValueOnEmptyText", true);
                itemBuilder.AddAttribute(5, "SelectValueOnTab", true);
                itemBuilder.AddAttribute(6, "Value", 0);
                itemBuilder.AddAttribute(7, "Label", "Assigned Users");
                itemBuilder.AddAttribute(8, "ToStringFunc", (object)new Func<int, string>(UserAutoCompleteToString));
                itemBuilder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<int>(this, new Action<int>(ValueAdded)));
                itemBuilder.AddAttribute(10, "MaxItems", (int?)null);
                itemBuilder.AddAttribute(11, "Margin", Margin.Dense);
                // The validation ignores the picked value and checks Event.UserIds instead.
                itemBuilder.AddAttribute(12, "Validation", (object)new Func<int, string>(ValidateMultiSelect));
                itemBuilder.AddAttribute(13, "SearchFunc", (object)new Func<string, CancellationToken, Task<IEnumerable<int>>>((s, _) => UserAutoCompleteSearch(s)));
                // Ids already in Event.UserIds appear disabled, which keeps the same user from
                // being added twice.
                itemBuilder.AddAttribute(14, "ItemDisabledFunc", (object)new Func<int, bool>(UserAutoCompleteDisabledSearch));
                itemBuilder.AddAttribute(15, "ErrorText", "A user has to be selected.");
                itemBuilder.AddAttribute(16, "ProgressIndicatorInPopoverTemplate", (RenderFragment)RenderLoadingIndicator);
                itemBuilder.CloseComponent();

                // Renders one closable chip per assigned id, labelled through _users. Each
                // iteration captures its own selectedUser, so each chip's OnClose removes its own
                // id, and repeated sequence numbers inside the loop are expected for repeated
                // content.
                foreach (int selectedUser in Event.UserIds)
                {
                    string userName = UserAutoCompleteToString(selectedUser);
                    itemBuilder.OpenComponent<MudChip<string>>(17);
                    itemBuilder.AddAttribute(18, "Text", userName);
                    itemBuilder.AddAttribute(19, "Variant", Variant.Outlined);
                    itemBuilder.AddAttribute(20, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => ValueRemoved(selectedUser)));
                    itemBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Shown inside the autocomplete popovers while a search is running.
        /// </summary>
        private void RenderLoadingIndicator(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudList<string>>(0);
            builder.AddAttribute(1, "ReadOnly", true);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<MudListItem<string>>(0);
                listBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(listItemBuilder =>
                {
                    listItemBuilder.OpenComponent<MudProgressCircular>(0);
                    listItemBuilder.AddAttribute(1, "Size", Size.Small);
                    listItemBuilder.AddAttribute(2, "Indeterminate", true);
                    listItemBuilder.AddAttribute(3, "Color", Color.Primary);
                    listItemBuilder.CloseComponent();
                    listItemBuilder.AddMarkupContent(4, "\n    Loading...\n");
                }));
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Cancel)));
            builder.AddAttribute(2, "Variant", Variant.Filled);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Cancel")));
            builder.CloseComponent();

            // Only sessions with the SchedulerApprover role get the Approve button, and other
            // users can only save.
            if (SessionState.HasPermissions(Roles.SchedulerApprover))
            {
                builder.OpenComponent<MudButton>(4);
                builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ApproveEvent)));
                builder.AddAttribute(6, "Variant", Variant.Filled);
                builder.AddAttribute(7, "Color", Color.Tertiary);
                // Like Save, this stays disabled until the form reports valid.
                builder.AddAttribute(8, "Disabled", !isValid);
                builder.AddAttribute(9, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Approve")));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudButton>(10);
            builder.AddAttribute(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(SaveEvent)));
            builder.AddAttribute(12, "Variant", Variant.Filled);
            builder.AddAttribute(13, "Color", Color.Primary);
            builder.AddAttribute(14, "Disabled", !isValid);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Save")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs before OnInitializedAsync, so the picker shows the event's existing range on the
        /// first render, before any data loads.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            _dateRange.Start = Event.Start;
            _dateRange.End = Event.End;
        }

        /// <summary>
        /// Loads all projects, then all users, one after the other. A null response or null Result
        /// leaves that list empty, so its autocomplete finds nothing and its names render as empty
        /// text.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            IServiceResponse<IEnumerable<ProjectViewModel>>? projectResponse = await ProjectService.Get<ProjectViewModel>(new PELSATRA.Nucleus.Services.ModelRequest());

            if (projectResponse?.Result != null)
            {
                _projects = projectResponse.Result!;
            }

            IServiceResponse<IEnumerable<UserViewModel>>? userResponse = await UserService.Get<UserViewModel>(new PELSATRA.Nucleus.Services.ModelRequest());

            if (userResponse?.Result != null)
            {
                _users = userResponse.Result!;
            }

            // Re-renders so chip labels and autocomplete text first resolved against the empty
            // lists now show names.
            isLoading = false;
            StateHasChanged();
        }

        private Func<string, bool> ValidateString = v =>
        {
            return string.IsNullOrEmpty(v) == false;
        };

        /// <summary>
        /// Passes when v.ToString() is an unsigned number with no leading zero before another digit
        /// and, optionally, a dot followed by 0, 25, 5 or 75 and then only zeros. For example,
        /// "1.25", "2.50" and "0.5" pass, while "1.3" and "-0.25" fail. The pattern expects a dot
        /// as the decimal separator.
        /// </summary>
        private Func<decimal, bool> ValidateNumber = v =>
        {
            // check if the number of hours is in increments of .25
            Regex regex = new Regex(@"^(?!0\d)\d+(?:[\.](?:25|5|75|0)0*)?$", RegexOptions.IgnoreCase);
            Console.WriteLine(v.ToString());
            Match match = regex.Match(v.ToString());
            Console.WriteLine(match.Captures.Count());
            Console.WriteLine(match.Success);
            return match.Success;
        };

        private Func<DateTime?, bool> ValidateDate = v =>
        {
            return v != null;
        };

        private Func<DateRange, bool> ValidateDateRange = v =>
        {
            return v != null && v.Start != null && v.End != null;
        };

        private Func<int, bool> ValidateSelection = v =>
        {
            return v > 0;
        };

        /// <summary>
        /// A missing start or end falls back to today, so Event.Start and Event.End always receive
        /// a date.
        /// </summary>
        private void OnDateRangeChanged(DateRange dateRange)
        {
            _dateRange = dateRange;
            Event.Start = _dateRange.Start ?? DateTime.Today;
            Event.End = _dateRange.End ?? DateTime.Today;
        }

        /// <summary>
        /// Closes with a cancelled result, and edits already written into Event stay in place.
        /// </summary>
        private void Cancel() => MudDialog!.Cancel();

        /// <summary>
        /// Sets Approved before closing exactly as Save does, so the returned object carries
        /// Approved = true.
        /// </summary>
        private void ApproveEvent()
        {
            Event.Approved = true;
            SaveEvent();
        }

        /// <summary>
        /// Returns the edited Event instance itself as the Ok result.
        /// </summary>
        private void SaveEvent() => MudDialog!.Close(DialogResult.Ok(Event));

        /// <summary>
        /// Gives the full name for a user id, or an empty string when the id is unknown, such as 0
        /// or any id before users have loaded.
        /// </summary>
        private string UserAutoCompleteToString(int id)
        {
            return _users.FirstOrDefault(p => p.Id == id)?.FullName ?? "";
        }

        /// <summary>
        /// Does not check for duplicates here, because the disabled-item function keeps assigned
        /// users from being picked again.
        /// </summary>
        private void ValueAdded(int id)
        {
            Event.UserIds.Add(id);
        }

        private void ValueRemoved(int id)
        {
            Event.UserIds.Remove(id);
        }

        /// <summary>
        /// True for ids already assigned, which disables them in the suggestion list.
        /// </summary>
        private bool UserAutoCompleteDisabledSearch(int id)
        {
            return Event.UserIds.Any(u => u == id);
        }

        /// <summary>
        /// Matches the typed text anywhere in the first or last name, ignoring case, so empty text
        /// matches every user. There are no awaits, so the method completes at once, and the lazy
        /// result is evaluated when the autocomplete enumerates it.
        /// </summary>
        private async Task<IEnumerable<int>> UserAutoCompleteSearch(string s)
        {
            return _users.Where(u => u.FirstName.Contains(s, StringComparison.InvariantCultureIgnoreCase) ||
                                      u.LastName.Contains(s, StringComparison.InvariantCultureIgnoreCase))
                  .Select(u => u.Id);
        }

        /// <summary>
        /// A non-empty message marks the field invalid. The empty string returned when at least one
        /// user is assigned counts as valid.
        /// </summary>
        private string ValidateMultiSelect(int value)
        {
            if (Event.UserIds.Count == 0)
            {
                return "At least one assigned user is required";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Filters project names the same way, ignoring case, so empty text lists every project.
        /// </summary>
        private async Task<IEnumerable<int>> ProjectAutoCompleteSearch(string s)
        {
            return _projects.Where(p => p.Name.Contains(s, StringComparison.InvariantCultureIgnoreCase)).Select(p => p.Id);
        }

        /// <summary>
        /// Gives the display name for a project id, and unknown ids, including 0, show as empty
        /// text.
        /// </summary>
        private string ProjectAutoCompleteToString(int id)
        {
            return _projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";
        }
    }
}
