/*
 * Renders a MudBlazor dialog that collects a scheduled event: hours, a date range, one project,
 * one or more assigned users and a weekend flag, all written into the _event input object. The
 * render tree is built by hand in BuildRenderTree. Each field's ValueChanged callback writes
 * straight into _event or _dateRange, and the form's FieldChanged handler re-runs validation and
 * feeds isValid, which enables or disables Save. OnInitialized seeds the picker start from the
 * Date parameter, then OnInitializedAsync loads projects and users once through the injected
 * services, and the autocomplete search and display helpers read only those cached lists. Save
 * closes the dialog with _event as its Ok result, and Cancel closes it without one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PELSATRA;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs
{
    [Authorize]
    public class AddEventDialog : ComponentBase
    {
        /// <summary>
        /// Set by the component reference capture at the end of the form's render, so it is null
        /// until the first render; field changes that call Validate on it can only happen after
        /// that.
        /// </summary>
        private MudForm form;
        /// <summary>
        /// Mirrors the form's validity through IsValidChanged and drives the Save button's Disabled
        /// state.
        /// </summary>
        private bool isValid;
        private bool isLoading = true;
        /// <summary>
        /// Supplied by the hosting dialog; Cancel and SaveEvent use it to close the dialog.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Read once, in OnInitialized, to seed the start of the date range picker.
        /// </summary>
        [Parameter] public DateTime Date { get; set; }
        [Inject] private IModelService<Project> ProjectService { get; set; }
        [Inject] private IModelService<User> UserService { get; set; }
        /// <summary>
        /// Backing value for the date range picker; OnDateRangeChanged replaces it whole rather
        /// than changing its properties.
        /// </summary>
        DateRange _dateRange = new();
        /// <summary>
        /// The object handed back on Save; every field writes into it directly as the user edits.
        /// </summary>
        ScheduledEventInput _event = new();
        /// <summary>
        /// Start empty so the search and display helpers work before the load in OnInitializedAsync
        /// finishes.
        /// </summary>
        private IEnumerable<ProjectViewModel> _projects = Enumerable.Empty<ProjectViewModel>();
        private IEnumerable<UserViewModel> _users = Enumerable.Empty<UserViewModel>();

        /// <summary>
        /// True for any non-null, non-empty string, so whitespace such as " " passes.
        /// </summary>
        private Func<string, bool> ValidateString = v => !string.IsNullOrEmpty(v);

        private Func<decimal, bool> ValidateNumber = v =>
        {
            // Accepts digits with no leading zero, optionally followed by a fraction of .25, .5,
            // .75 or .0, with trailing zeros allowed. Traced: 1.25 and 1.50 match, 1.3 and 01
            // fail, and -1 fails because the pattern allows no sign.
            var regex = new Regex("^(?!0\\d)\\d+(?:[\\.](?:25|5|75|0)0*)?$", RegexOptions.IgnoreCase);
            Console.WriteLine(v.ToString());
            // Invariant culture keeps the separator a dot whatever the user's culture, so the
            // pattern's [\.] matches. Decimal keeps its scale, so 2.500m becomes "2.500" and still
            // passes through 0*.
            var match = regex.Match(v.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine(match.Captures.Count);
            Console.WriteLine(match.Success);
            return match.Success;
        };

        /// <summary>
        /// Only checks that a value exists.
        /// </summary>
        private Func<DateTime?, bool> ValidateDate = v => v.HasValue;

        /// <summary>
        /// True for ids above zero, so 0, the int default, fails.
        /// </summary>
        private Func<int, bool> ValidateSelection = v => v > 0;

        /// <summary>
        /// Sequence numbers are fixed literals per source position so the Blazor diff can match
        /// frames between renders. Keep them constant and increasing when adding elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudForm>(2);
                content.AddAttribute(3, "Model", _event);
                // Every field change re-runs full form validation, which in turn raises
                // IsValidChanged below.
                content.AddAttribute(4, "FieldChanged", EventCallback.Factory.Create<MudBlazor.Utilities.FormFieldChangedEventArgs>(this, () => form.Validate()));
                content.AddAttribute(5, "IsValid", isValid);
                // Keeps isValid in step with the form so the Save button's Disabled attribute is
                // recomputed on the next render.
                content.AddAttribute(6, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => { isValid = value; }));
                content.AddAttribute(7, "ChildContent", (RenderFragment)(formContent =>
                {
                    formContent.OpenComponent<MudGrid>(8);
                    formContent.AddAttribute(9, "ChildContent", (RenderFragment)(grid =>
                    {
                        /* Hours */
                        grid.OpenComponent<MudItem>(10);
                        grid.AddAttribute(11, "xs", 12);
                        grid.AddAttribute(12, "md", 6);
                        grid.AddAttribute(13, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudNumericField<decimal>>(14);
                            item.AddAttribute(15, "Format", "N2");
                            // Steps of 0.25 line up with the quarter-hour values ValidateNumber
                            // accepts.
                            item.AddAttribute(16, "Step", 0.25m);
                            item.AddAttribute(17, "Label", "Hours");
                            item.AddAttribute(18, "Validation", ValidateNumber);
                            item.AddAttribute(19, "ErrorText", "Hours need to be in 15 minute increments and have to be greater than 0.");
                            item.AddAttribute(20, "Min", 0m);
                            item.AddAttribute(21, "Value", _event.Hours);
                            item.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { _event.Hours = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        /* Date range */
                        grid.OpenComponent<MudItem>(24);
                        grid.AddAttribute(25, "xs", 12);
                        grid.AddAttribute(26, "md", 6);
                        grid.AddAttribute(27, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudDateRangePicker>(28);
                            item.AddAttribute(29, "DateRange", _dateRange);
                            item.AddAttribute(30, "Label", "Event Range");
                            // Goes through OnDateRangeChanged so _event.Start and _event.End are
                            // updated together with the picker's own value.
                            item.AddAttribute(31, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, OnDateRangeChanged));
                            item.AddAttribute(32, "Clearable", false);
                            item.AddAttribute(33, "Validation", ValidateDate);
                            item.AddAttribute(34, "ErrorText", "A start and end date need to be picked");
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        /* Project */
                        grid.OpenComponent<MudItem>(36);
                        grid.AddAttribute(37, "xs", 12);
                        grid.AddAttribute(38, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudAutocomplete<int>>(39);
                            item.AddAttribute(40, "Clearable", true);
                            item.AddAttribute(41, "CoerceText", true);
                            item.AddAttribute(42, "CoerceValue", true);
                            item.AddAttribute(43, "ResetValueOnEmptyText", true);
                            item.AddAttribute(44, "SelectValueOnTab", true);
                            item.AddAttribute(45, "Label", "Project");
                            // Null removes the cap on how many matches the popover lists.
                            item.AddAttribute(46, "MaxItems", (int?)null);
                            item.AddAttribute(47, "Margin", Margin.Dense);
                            // Shows the project name for the selected id; an id with no loaded
                            // project shows as empty text.
                            item.AddAttribute(48, "ToStringFunc", (Func<int, string>)ProjectAutoCompleteToString);
                            // The cancellation token is ignored, because the search only filters
                            // the in-memory project list.
                            item.AddAttribute(49, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<int>>>((s, _) => ProjectAutoCompleteSearch(s)));
                            item.AddAttribute(50, "ErrorText", "A user has to be selected.");
                            // Two-way binding: the selected project id is read from and written
                            // back to _event.ProjectId.
                            item.AddAttribute(51, "Value", _event.ProjectId);
                            item.AddAttribute(52, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _event.ProjectId = value; }));
                            // Shown in the popover while the search function runs.
                            item.AddAttribute(53, "ProgressIndicatorInPopoverTemplate", (RenderFragment)(template =>
                            {
                                template.OpenComponent<MudList<string>>(54);
                                template.AddAttribute(55, "ReadOnly", true);
                                template.AddAttribute(56, "ChildContent", (RenderFragment)(list =>
                                {
                                    list.OpenComponent<MudListItem<string>>(57);
                                    list.AddAttribute(58, "ChildContent", (RenderFragment)(listItem =>
                                    {
                                        listItem.OpenComponent<MudProgressCircular>(59);
                                        listItem.AddAttribute(60, "Size", Size.Small);
                                        listItem.AddAttribute(61, "Indeterminate", true);
                                        listItem.AddAttribute(62, "Color", Color.Primary);
                                        listItem.CloseComponent();
                                        listItem.AddContent(63, "Loading...");
                                    }));
                                    list.CloseComponent();
                                }));
                                template.CloseComponent();
                            }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        /* Assigned users */
                        grid.OpenComponent<MudItem>(65);
                        grid.AddAttribute(66, "xs", 12);
                        grid.AddAttribute(67, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudAutocomplete<int>>(68);
                            item.AddAttribute(69, "Clearable", true);
                            item.AddAttribute(70, "CoerceText", true);
                            item.AddAttribute(71, "CoerceValue", true);
                            item.AddAttribute(72, "ResetValueOnEmptyText", true);
                            item.AddAttribute(73, "SelectValueOnTab", true);
                            // Always passed as 0, so this field keeps no selection of its own.
                            // Picked users are held only in _event.UserIds and shown as chips
                            // below.
                            item.AddAttribute(74, "Value", 0);
                            item.AddAttribute(75, "Label", "Assigned Users");
                            item.AddAttribute(76, "ToStringFunc", (Func<int, string>)UserAutoCompleteToString);
                            // Each pick appends the id through ValueAdded.
                            item.AddAttribute(77, "ValueChanged", EventCallback.Factory.Create<int>(this, ValueAdded));
                            item.AddAttribute(78, "MaxItems", (int?)null);
                            item.AddAttribute(79, "Margin", Margin.Dense);
                            // The validator ignores the value it is given and checks the whole
                            // assigned-user list instead.
                            item.AddAttribute(80, "Validation", (Func<int, string>)ValidateMultiSelect);
                            item.AddAttribute(81, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<int>>>((s, _) => AutoCompleteSearch(s)));
                            // Greys out users already assigned, which keeps the suggestion list
                            // from offering the same id to ValueAdded twice.
                            item.AddAttribute(82, "ItemDisabledFunc", (Func<int, bool>)AutoCompleteDisabledSearch);
                            item.AddAttribute(83, "ErrorText", "A user has to be selected.");
                            item.AddAttribute(84, "ProgressIndicatorInPopoverTemplate", (RenderFragment)(template =>
                            {
                                template.OpenComponent<MudList<string>>(85);
                                template.AddAttribute(86, "ReadOnly", true);
                                template.AddAttribute(87, "ChildContent", (RenderFragment)(list =>
                                {
                                    list.OpenComponent<MudListItem<string>>(88);
                                    list.AddAttribute(89, "ChildContent", (RenderFragment)(listItem =>
                                    {
                                        listItem.OpenComponent<MudProgressCircular>(90);
                                        listItem.AddAttribute(91, "Size", Size.Small);
                                        listItem.AddAttribute(92, "Indeterminate", true);
                                        listItem.AddAttribute(93, "Color", Color.Primary);
                                        listItem.CloseComponent();
                                        listItem.AddContent(94, "Loading...");
                                    }));
                                    list.CloseComponent();
                                }));
                                template.CloseComponent();
                            }));
                            item.CloseComponent();

                            // One chip per assigned user, rendered after the autocomplete in the
                            // same grid item. All chips share sequence 95 because they come from
                            // one source position inside the loop.
                            foreach (var selectedUser in _event.UserIds)
                            {
                                var userName = UserAutoCompleteToString(selectedUser);
                                item.OpenComponent<MudChip<string>>(95);
                                item.AddAttribute(96, "Text", userName);
                                item.AddAttribute(97, "Variant", Variant.Outlined);
                                // The lambda captures this iteration's id, so closing a chip
                                // removes exactly that user.
                                item.AddAttribute(98, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => ValueRemoved(selectedUser)));
                                item.CloseComponent();
                            }
                        }));
                        grid.CloseComponent();

                        /* Weekends */
                        grid.OpenComponent<MudItem>(100);
                        grid.AddAttribute(101, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudCheckBox<bool>>(102);
                            item.AddAttribute(103, "Label", "Include weekends");
                            item.AddAttribute(104, "Value", _event.IncludeWeekends);
                            item.AddAttribute(105, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _event.IncludeWeekends = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }));
                    formContent.CloseComponent();
                }));
                // Added after the form's attributes because attribute frames must directly follow
                // OpenComponent. This assigns the form field used by the FieldChanged handler.
                content.AddComponentReferenceCapture(106, reference => form = (MudForm)reference);
                content.CloseComponent();
            }));
            builder.AddAttribute(107, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(108);
                actions.AddAttribute(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(110, "Variant", Variant.Filled);
                actions.AddAttribute(111, "ChildContent", (RenderFragment)(button => button.AddContent(112, "Cancel")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(114);
                actions.AddAttribute(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEvent));
                actions.AddAttribute(116, "Variant", Variant.Filled);
                actions.AddAttribute(117, "Color", Color.Primary);
                // Save is only clickable while the form reports valid.
                actions.AddAttribute(118, "Disabled", !isValid);
                actions.AddAttribute(119, "ChildContent", (RenderFragment)(button => button.AddContent(120, "Save")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Only the start is seeded, and End stays null until the user picks a range.
            _dateRange.Start = Date;
        }
        
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            /* Get Projects */
            var w = await ProjectService.Get<ProjectViewModel>(new ModelRequest());

            // A null response or a null Result leaves the empty list in place, so the
            // autocompletes simply find nothing.
            if (w?.Result != null)
            {
                _projects = w.Result;
            }

            /* Get Users */
            var r = await UserService.Get<UserViewModel>(new ModelRequest());

            if (r?.Result != null)
            {
                _users = r.Result;
            }

            isLoading = false;
            // Forces a re-render so the names for ids that are already selected resolve once the
            // lists arrive.
            StateHasChanged();
        }
        
        void OnDateRangeChanged(DateRange dateRange)
        {
            _dateRange = dateRange;
            // A missing start or end falls back to today. For example, a range with a start but no
            // end gives End = DateTime.Today, which can fall before Start.
            _event.Start = dateRange.Start ?? DateTime.Today;
            _event.End = dateRange.End ?? DateTime.Today;
        }

        /// <summary>
        /// Closes with a canceled result, so the caller receives no event.
        /// </summary>
        void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Hands the caller the same _event instance the form edited.
        /// </summary>
        void SaveEvent() => MudDialog.Close(DialogResult.Ok(_event));
        
        string UserAutoCompleteToString(int id)
        {
            // Ids with no loaded user render as empty text rather than throwing.
            return _users.FirstOrDefault(p => p.Id == id)?.FullName ?? "";
        }

        void ValueAdded(int id)
        {
            // There is no duplicate check here; AutoCompleteDisabledSearch is what keeps already
            // assigned ids out of the list.
            _event.UserIds.Add(id);
        }

        void ValueRemoved(int id)
        {
            // Called from a chip's OnClose. The EventCallback re-renders the component afterwards,
            // so the chip for this id is no longer drawn.
            _event.UserIds.Remove(id);
        }

        private bool AutoCompleteDisabledSearch(int id)
        {
            // True for ids already assigned, which disables them in the suggestion list.
            return _event.UserIds.Any(u => u == id);
        }

        private async Task<IEnumerable<int>> AutoCompleteSearch(string s)
        {
            // Case-insensitive substring match on first or last name, so "ann" finds both "Anna"
            // and "Joanne". The results are ids, which UserAutoCompleteToString turns back into
            // names. The search runs synchronously on the cached list.
            return _users.Where(u => u.FirstName.Contains(s, StringComparison.InvariantCultureIgnoreCase) ||
                                     u.LastName.Contains(s, StringComparison.InvariantCultureIgnoreCase)).Select(u => u.Id);
        }

        private string ValidateMultiSelect(int value)
        {
            // The message appears while the list is empty, whatever the autocomplete's own value
            // is (it is always 0).
            if (_event.UserIds.Count == 0)
            {
                return "At least one assigned user is required";
            }
            
            return "";
        }
        
        private async Task<IEnumerable<int>> ProjectAutoCompleteSearch(string s)
        {
            // Uses the same case-insensitive substring match as the user search, against project
            // names only.
            return _projects.Where(p => p.Name.Contains(s, StringComparison.InvariantCultureIgnoreCase))
                .Select(p => p.Id);
        }
        
        string ProjectAutoCompleteToString(int id)
        {
            // Ids with no loaded project, for example one picked before the list arrives, show as
            // empty text.
            return _projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";
        }
    }
}
