/*
 * Renders a dialog for creating a work request and returns the filled-in Request through the
 * dialog result. OnInitialized reads the request type's work-order settings first, and those
 * settings decide whether an assignee picker is shown and whether it must be filled. Inputs write
 * straight into the shared newRequest, additionalData and validity flags. Validate combines those
 * flags, and the form's resulting validity enables the Add button. Add then merges the JSON field
 * data and closes the dialog with the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs
{
    [Authorize]
    public class AddRequest : ComponentBase
    {
        /// <summary>
        /// The request being built; every input writes into it directly, and Add hands this same
        /// instance back as the dialog result.
        /// </summary>
        private Request newRequest = new Request();
        /// <summary>
        /// Raw JSON text from the JsonField; it is only parsed into newRequest.Fields when Add
        /// runs.
        /// </summary>
        private string additionalData = "";
        /// <summary>
        /// Form validity reported back by MudForm through IsValidChanged; RenderActions uses it to
        /// disable the Add button while false.
        /// </summary>
        private bool _isValid;
        /// <summary>
        /// Validity reported by the JsonField; Validate only consults it when the request type
        /// defines AdditionalData.
        /// </summary>
        private bool _jsonValid;
        private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
        /// <summary>
        /// Both assignee flags stay false unless OnInitialized finds a create property named after
        /// WorkOrderViewModel.Assignees.
        /// </summary>
        private bool _needAssignees;
        private bool _assigneesRequired;

        /// <summary>
        /// Filled by the component reference capture in RenderLanLinks, so it stays null until the
        /// Lan Links panel has rendered.
        /// </summary>
        private FileLinks FileLinks { get; set; }

        [Inject]
        public ViewModelService ViewModelService { get; set; }
        [CascadingParameter]
        public MudDialogInstance MudDialog { get; set; }

        [Inject]
        private SessionState SessionState { get; set; }

        [Parameter]
        public WorkRequestTypeViewModel RequestType { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The dialog content is a form laid out as a grid with two half-width columns: request
            // fields on the left and LAN links on the right.
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudForm>(2);
                content.AddAttribute(3, "Model", newRequest);
                // Validate is given to the form as its validation delegate, and the form reports
                // the resulting validity through IsValidChanged.
                content.AddAttribute(4, "Validation", (Func<bool>)Validate);
                content.AddAttribute(5, "IsValid", _isValid);
                content.AddAttribute(6, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _isValid = value));
                content.AddAttribute(7, "ChildContent", (RenderFragment)(form =>
                {
                    form.OpenComponent<MudGrid>(8);
                    form.AddAttribute(9, "ChildContent", (RenderFragment)(grid =>
                    {
                        grid.OpenComponent<MudItem>(10);
                        grid.AddAttribute(11, "xs", 6);
                        grid.AddAttribute(12, "ChildContent", (RenderFragment)RenderRequestFields);
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(13);
                        grid.AddAttribute(14, "xs", 6);
                        grid.AddAttribute(15, "ChildContent", (RenderFragment)RenderLanLinks);
                        grid.CloseComponent();
                    }));
                    form.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.AddAttribute(16, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderRequestFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudTextField<string>>(2);
                stack.AddAttribute(3, "Label", "Part Name");
                stack.AddAttribute(4, "Variant", Variant.Outlined);
                stack.AddAttribute(5, "Required", true);
                stack.AddAttribute(6, "Immediate", true);
                stack.AddAttribute(7, "Value", newRequest.Name);
                // With Immediate set, the name is copied into newRequest on each keystroke, so
                // Validate sees the current text before the field loses focus.
                stack.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => newRequest.Name = value));
                stack.CloseComponent();

                stack.OpenComponent<MudDatePicker>(9);
                stack.AddAttribute(10, "Label", "Due Date");
                stack.AddAttribute(11, "Variant", Variant.Outlined);
                stack.AddAttribute(12, "Date", newRequest.DueDate);
                stack.AddAttribute(13, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => newRequest.DueDate = value));
                stack.CloseComponent();

                // The picker and its chips render only when the work-order settings mark Assignees
                // as shown.
                if (_needAssignees)
                {
                    stack.OpenComponent<MudAutocomplete<IViewModel>>(14);
                    stack.AddAttribute(15, "Variant", Variant.Outlined);
                    stack.AddAttribute(16, "Clearable", true);
                    stack.AddAttribute(17, "CoerceText", true);
                    stack.AddAttribute(18, "CoerceValue", true);
                    stack.AddAttribute(19, "ResetValueOnEmptyText", true);
                    stack.AddAttribute(20, "SelectValueOnTab", true);
                    stack.AddAttribute(21, "Placeholder", "Search for an item");
                    stack.AddAttribute(22, "Label", "Assignees");
                    // Value is always rendered as null and each pick goes to ValueAdded, so the
                    // field acts as an adder and the chip row below holds the real selection.
                    stack.AddAttribute(23, "Value", (IViewModel)null);
                    stack.AddAttribute(24, "ValueChanged", EventCallback.Factory.Create<IViewModel>(this, ValueAdded));
                    stack.AddAttribute(25, "MaxItems", (int?)null);
                    stack.AddAttribute(26, "Margin", Margin.Dense);
                    // The cancellation token the autocomplete passes in is discarded, so a search
                    // runs to completion even after the user keeps typing.
                    stack.AddAttribute(27, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<IViewModel>>>((s, _) => AutoCompleteSearch(s)));
                    stack.AddAttribute(28, "ItemDisabledFunc", (Func<IViewModel, bool>)AutoCompleteDisabledSearch);
                    stack.AddAttribute(29, "ToStringFunc", (Func<IViewModel, string>)AutoCompleteToString);
                    stack.AddAttribute(30, "OnlyValidateIfDirty", true);
                    stack.AddAttribute(31, "ProgressIndicatorInPopoverTemplate", (RenderFragment)(popover =>
                    {
                        popover.OpenComponent<MudList<string>>(32);
                        popover.AddAttribute(33, "ReadOnly", true);
                        popover.AddAttribute(34, "ChildContent", (RenderFragment)(list =>
                        {
                            list.OpenComponent<MudListItem<string>>(35);
                            list.AddAttribute(36, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenComponent<MudProgressCircular>(37);
                                item.AddAttribute(38, "Size", Size.Small);
                                item.AddAttribute(39, "Indeterminate", true);
                                item.AddAttribute(40, "Color", Color.Primary);
                                item.CloseComponent();
                                item.AddContent(41, "Loading...");
                            }));
                            list.CloseComponent();
                        }));
                        popover.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudStack>(42);
                    stack.AddAttribute(43, "Row", true);
                    stack.AddAttribute(44, "Wrap", (Wrap?)Wrap.Wrap);
                    stack.AddAttribute(45, "ChildContent", (RenderFragment)(chips =>
                    {
                        // Every chip uses sequence number 46, so the diff matches chips to
                        // assignees by position rather than by key.
                        foreach (var selectedViewModel in newRequest.Assignees)
                        {
                            string text = AutoCompleteToString(selectedViewModel);
                            chips.OpenComponent<MudChip<string>>(46);
                            chips.AddAttribute(47, "Text", text);
                            chips.AddAttribute(48, "Variant", Variant.Outlined);
                            chips.AddAttribute(49, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () =>
                            {
                                // Removing the captured view model from Assignees makes the next
                                // render drop that chip and re-enable the user in the search list.
                                newRequest.Assignees.Remove(selectedViewModel);
                            }));
                            chips.CloseComponent();
                        }
                    }));
                    stack.CloseComponent();
                }

                // The JSON editor only appears when the request type defines AdditionalData;
                // without it, additionalData stays as initialised.
                if (RequestType?.AdditionalData != null)
                {
                    stack.OpenComponent<JsonField>(50);
                    stack.AddAttribute(51, "JsonView", RequestType.AdditionalData);
                    stack.AddAttribute(52, "IsRequired", RequestType.IsRequired);
                    stack.AddAttribute(53, "Json", additionalData);
                    stack.AddAttribute(54, "JsonChanged", EventCallback.Factory.Create<string>(this, value => additionalData = value));
                    stack.AddAttribute(55, "IsValid", _jsonValid);
                    stack.AddAttribute(56, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _jsonValid = value));
                    stack.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderLanLinks(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudExpansionPanel>(0);
            builder.AddAttribute(1, "Expanded", true);
            builder.AddAttribute(2, "Text", "Lan Links");
            builder.AddAttribute(3, "Dense", true);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
            {
                panel.OpenComponent<FileLinks>(5);
                panel.AddAttribute(6, "Links", newRequest.LanLinks);
                panel.AddAttribute(7, "LinksChanged", EventCallback.Factory.Create<ICollection<FileLinks.FileLink>>(this, value => newRequest.LanLinks = value));
                // Captures the rendered FileLinks instance so Add can call AddLink on it before
                // closing.
                panel.AddComponentReferenceCapture(8, reference => FileLinks = (FileLinks)reference);
                panel.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "Variant", Variant.Filled);
            builder.AddAttribute(2, "Color", Color.Dark);
            builder.AddAttribute(3, "FullWidth", true);
            builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(button => button.AddContent(6, "Cancel")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(7);
            builder.AddAttribute(8, "Variant", Variant.Filled);
            builder.AddAttribute(9, "Color", Color.Primary);
            builder.AddAttribute(10, "FullWidth", true);
            // The Add button is tied to the form's last reported validity, not to a fresh call to
            // Validate.
            builder.AddAttribute(11, "Disabled", !_isValid);
            builder.AddAttribute(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(button => button.AddContent(14, "Add")));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            if (RequestType != null)
            {
                // WorkOrderRequirements is JSON; a null result falls back to the default settings
                // before CheckCustomWorkOrder processes them.
                var customization = JsonConvert.DeserializeObject<CustomWorkOrder>(RequestType.WorkOrderRequirements)
                    ?? CustomWorkOrder.CreateDefault();
                customization = CustomWorkOrder.CheckCustomWorkOrder(customization);
                this._customization = customization;
            }
            else
            {
                // Without a request type, the defaults decide whether assignees are shown.
                this._customization = CustomWorkOrder.CreateDefault();
            }
            // Looks up the Assignees entry by property name; if there is no such entry, the ?.
            // chain gives null and the flag becomes false.
            _needAssignees = _customization.CreateProperties
                .FirstOrDefault(p => p.Name ==
                    nameof(WorkOrderViewModel.Assignees))?.IsShown ?? false;

            _assigneesRequired = _customization.CreateProperties
                .FirstOrDefault(p => p.Name ==
                    nameof(WorkOrderViewModel.Assignees))?.IsRequired ?? false;
        }

        /// <summary>
        /// All three conditions must hold. For example, with Assignees required and none chosen,
        /// the result is false even with a name entered and valid JSON.
        /// </summary>
        private bool Validate()
        {
            return !string.IsNullOrEmpty(this.newRequest.Name)
                && (_jsonValid || RequestType?.AdditionalData == null)
                && (!_assigneesRequired || this.newRequest.Assignees.Any());
        }

        private void Add()
        {
            // Calls AddLink on the captured FileLinks component before the result is built, so the
            // component must already have rendered.
            FileLinks.AddLink();
            // The JSON text becomes a string-keyed dictionary; a null result is replaced by an
            // empty dictionary so Fields is never left null here.
            this.newRequest.Fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(additionalData) ?? new Dictionary<string, object>();
            MudDialog.Close(DialogResult.Ok(newRequest));
        }

        /// <summary>
        /// We need to load the data here after the user enters a search string
        /// </summary>
        private async Task<IEnumerable<IViewModel>> AutoCompleteSearch(string s)
        {
            // Every call reloads all User view models; the filtering below is lazy LINQ and runs
            // when the autocomplete enumerates the result.
            var models = await ViewModelService.GetViewModels(typeof(PELSATRA.Nucleus.Data.Models.User));
            // Properties are read by reflection, so a model counts as active only if IsDisabled
            // exists and is false and StatusId exists and equals 10.
            models = models.Where(m => {
                return m.GetType().GetProperty("IsDisabled")?.GetValue(m)?.Equals(false) == true
                    && m.GetType().GetProperty("StatusId")?.GetValue(m)?.Equals(10) == true;
            });
            // The signed-in user is taken out of the list and put back at the front, so they
            // appear first whenever they pass the active filter.
            var currentUser = models.FirstOrDefault(m => m.GetType().GetProperty("Id").GetValue(m).Equals(SessionState.CurrentUser.Id));
            // Id is read without a null check, so each model here is expected to expose an Id
            // property.
            models = models.Where(m => !m.GetType().GetProperty("Id").GetValue(m).Equals(SessionState.CurrentUser.Id));
            if (currentUser != null)
            {
                models = models.Prepend(currentUser);
            }

            //filter where the search string contains first or last name
            if (!string.IsNullOrEmpty(s))
            {
                // Each space-separated token must appear, ignoring case, in "First, Last". For
                // example, "an le" matches FirstName "Ann" with LastName "Lee", because both
                // tokens occur in "Ann, Lee".
                models = models.Where(m =>
                {
                    string firstName = m.GetType().GetProperty("FirstName")?.GetValue(m)?.ToString() ?? "";
                    string lastName = m.GetType().GetProperty("LastName")?.GetValue(m)?.ToString() ?? "";
                    return s.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(str => (firstName + ", " + lastName).Contains(str, StringComparison.OrdinalIgnoreCase));
                });
            }
            // With an empty search string the name filter is skipped, and every active user is
            // returned with the current user first.
            return models;
        }

        /// <summary>
        /// disables the search result if the model has already been selected
        /// </summary>
        private bool AutoCompleteDisabledSearch(IViewModel viewModel)
        {
            // Matching is by Id, so a user already in Assignees shows as disabled even if the
            // search returned a different instance.
            return newRequest.Assignees.Any(v => v.Id == viewModel.Id);
        }

        /// <summary>
        /// Changes the view on how the data is displayed in the search list
        /// </summary>
        private string AutoCompleteToString(IViewModel model)
        {
            if (model == null)
            {
                return "";
            }
            var type = model.GetType();
            // Missing or null name properties become empty strings, so the label is "First Last",
            // with a space even when both are empty; the search filter uses "First, Last" instead.
            string firstName = type.GetProperty("FirstName")?.GetValue(model)?.ToString() ?? "";
            string lastName = type.GetProperty("LastName")?.GetValue(model)?.ToString() ?? "";
            return firstName + " " + lastName;
        }

        private void Cancel()
        {
            // Cancelling closes the dialog without a result, so nothing typed into newRequest
            // leaves the component.
            this.MudDialog.Cancel();
        }

        /// <summary>
        /// used with the MudField Assignees. When a user is selected from the search list,
        /// the stack of chips increases and the user is added to the newRequest.Assignees list
        /// </summary>
        private void ValueAdded(IViewModel viewModel)
        {
            // Only UserViewModel selections are added; null (the cleared field) and other view
            // model types are ignored, and duplicates are kept out by the disabled items in the
            // search list.
            if (viewModel is UserViewModel user)
            {
                this.newRequest.Assignees.Add(user);
            }
        }
        
    }
}
