/*
 * Lets the user pick several view models through a MudBlazor autocomplete and shows each pick as a
 * removable chip under it. On initialization all view models are fetched from the injected model
 * service into a local cache. The search function refills that cache if it is still empty, then
 * filters it with rules chosen from the view model's type name and with the typed text, reading
 * properties by reflection. Picking an item adds it to the bound SelectedViewModels collection and
 * raises SelectedViewModelsChanged. Closing a chip removes the item and raises the same callback.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Components
{

    /// <summary>
    /// TModel selects which IModelService is injected, and TViewModel is the type fetched, filtered
    /// and displayed.
    /// </summary>
    [Authorize]
    public class MultiAutoComplete<TModel, TViewModel> : ComponentBase
                where TModel : class, IModel
                where TViewModel : class, IViewModel
    {
        /// <summary>
        /// Raised after each add or remove with the same collection instance that was just changed,
        /// not with a copy.
        /// </summary>
        [Parameter]
        public EventCallback<ICollection<TViewModel>> SelectedViewModelsChanged { get; set; }

        /// <summary>
        /// Changed in place by ValueAdded and ValueRemoved, so a collection passed by the parent
        /// must accept Add and Remove.
        /// </summary>
        [Parameter]
        public ICollection<TViewModel> SelectedViewModels { get; set; } = new List<TViewModel>();

        [Parameter]
        public string Label { get; set; }

        [Parameter]
        public bool IsRequired { get; set; }

        /// <summary>
        /// When false, the autocomplete is read-only and every chip is disabled.
        /// </summary>
        [Parameter]
        public bool Editable { get; set; } = true;

        [Inject]
        private SessionState SessionState { get; set; }

        [Inject]
        private IModelService<TModel> ModelService { get; set; }


        /// <summary>
        /// Stays empty until a fetch returns a non-null Result, and AutoCompleteSearch fetches
        /// again while it is still empty.
        /// </summary>
        private IEnumerable<TViewModel> _viewModels = Enumerable.Empty<TViewModel>();

        /// <summary>
        /// A null response or null Result leaves the cache empty, so the first search retries the
        /// fetch.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var response = await ModelService.Get<TViewModel>(new ModelRequest());
            if (response?.Result != null)
            {
                _viewModels = (response.Result);
                StateHasChanged();
            }
        }


        /// <summary>
        /// Items already selected appear disabled in the dropdown, matched by Id, so the same
        /// record cannot be picked twice from the list.
        /// </summary>
        private bool AutoCompleteDisabledSearch(TViewModel viewModel) => SelectedViewModels.Any(v => v.Id == viewModel.Id);


        /// <summary>
        /// Each rule is chosen by a substring of the type name, so a type named
        /// "ProjectUserViewModel" would get both the User and the Project filters.
        /// </summary>
        private async Task<IEnumerable<TViewModel>> AutoCompleteSearch(string s)
        {

            // If _viewModels is emty get data from the server
            if (!_viewModels.Any())
            {
                var response = await ModelService.Get<TViewModel>(new ModelRequest());
                if (response?.Result != null)
                {
                    _viewModels = (response.Result);
                }

            }

            IEnumerable<TViewModel> filteredViewModels = _viewModels.ToList();

            Type viewModelType = typeof(TViewModel);

            if (viewModelType.Name.Contains("User"))
            {
                // Users are kept only when IsDisabled is false and StatusId equals 10; an item
                // without one of these properties gives null and is dropped.
                filteredViewModels = filteredViewModels.Where(m => m.GetType().GetProperty("IsDisabled")?.GetValue(m)?.Equals(false) == true &&
                                                                        m.GetType().GetProperty("StatusId")?.GetValue(m)?.Equals(10) == true);
                // Moves the signed-in user to the front of the list, but only if that user passed
                // the filter above; the other users keep their order.
                var currentUser = filteredViewModels.FirstOrDefault(m => (m.GetType().GetProperty("Id")?.GetValue(m)).Equals(SessionState.CurrentUser.Id));
                filteredViewModels = filteredViewModels.Where(m => !(m.GetType().GetProperty("Id")?.GetValue(m)).Equals(SessionState.CurrentUser.Id));
                if (currentUser != null)
                    filteredViewModels = filteredViewModels.Prepend(currentUser);
            }
            if (viewModelType.Name.Contains("Project"))
            {
                // Projects are kept only when StatusId equals 40; an item with no StatusId is
                // dropped.
                filteredViewModels = filteredViewModels.Where(m => m.GetType().GetProperty("StatusId")?.GetValue(m)?.Equals(40) == true);
            }
            if (viewModelType.Name.Contains("WorkOrder"))
            {
                // The `!= true` keeps items with no StatusId or a null StatusId, unlike the User
                // and Project rules, which drop them.
                filteredViewModels = filteredViewModels.Where(m => m.GetType().GetProperty("StatusId")?.GetValue(m)?.Equals(6001) != true &&
                                                                   m.GetType().GetProperty("StatusId")?.GetValue(m)?.Equals(5000) != true);
            }

            // Null or empty text skips the text filter, so the dropdown lists every item that
            // passed the type rules.
            if (!string.IsNullOrEmpty(s))
                if (viewModelType.Name.Contains("User"))
                {
                    filteredViewModels = filteredViewModels.Where(m =>
                    {
                        string firstName = m.GetType().GetProperty("FirstName")?.GetValue(m)?.ToString() ?? "";
                        string lastName = m.GetType().GetProperty("LastName")?.GetValue(m)?.ToString() ?? "";
                        // Each space-separated word must appear, ignoring case, in "First, Last";
                        // "ann smi" matches Anna Smith because "Anna, Smith" contains both words.
                        string[] searchWordList = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        return searchWordList.All(str => (firstName + ", " + lastName).Contains(str, StringComparison.OrdinalIgnoreCase));
                    });
                }
                else
                {
                    // Other types match when Name contains the whole text, ignoring case; items
                    // without a Name are dropped.
                    filteredViewModels = filteredViewModels.Where(m => m.GetType().GetProperty("Name")?.GetValue(m)?.ToString()?.Contains(s, StringComparison.OrdinalIgnoreCase) == true);
                }
            return filteredViewModels;
        }

        /// <summary>
        /// Gives the text shown in the dropdown and on the chips; null gives an empty string.
        /// </summary>
        private string AutoCompleteToString(TViewModel model)
        {
            if (model == null)
                return "";

            Type modelType = model.GetType();

            if (modelType.Name.Contains("User"))
            {
                string firstName = modelType.GetProperty("FirstName")?.GetValue(model)?.ToString() ?? "";
                string lastName = modelType.GetProperty("LastName")?.GetValue(model)?.ToString() ?? "";
                // Users are shown as "First Last" with a space, while the search matches against
                // the comma-joined form.
                return $"{firstName} {lastName}";
            }
            // Only the exact name WorkOrderViewModel uses the item's own ToString.
            if (modelType.Name.Equals("WorkOrderViewModel"))
            {
                return model.ToString() ?? "";
            }
            else
            {
                return modelType.GetProperty("Name")?.GetValue(model)?.ToString() ?? ""; // Assuming all viewModels have a Name property
            }
        }

        /// <summary>
        /// A null value, such as the one sent when the input is cleared, is ignored, so null never
        /// enters the collection.
        /// </summary>
        private async void ValueAdded(TViewModel viewModel)
        {
            if (viewModel == null)
                return;
            SelectedViewModels.Add(viewModel);
            await SelectedViewModelsChanged.InvokeAsync(SelectedViewModels);
        }

        private async Task ValueRemoved(TViewModel viewModel)
        {
            // The chip passes back the instance it was built from, and the collection's own
            // equality decides which entry is removed.
            SelectedViewModels.Remove(viewModel);
            await SelectedViewModelsChanged.InvokeAsync(SelectedViewModels);
        }

        /// <summary>
        /// Ignores the value passed in and checks the collection instead: if IsRequired is set and
        /// nothing is selected, Label "Tag" gives "At least one Tag required".
        /// </summary>
        private IEnumerable<string> ValidateMultiSelect(TViewModel value)
        {
            if (SelectedViewModels.Count == 0 && IsRequired)
            {
                yield return "At least one " + Label + " required";

                yield break;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudAutocomplete<TViewModel>>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Clearable", true);
            builder.AddAttribute(3, "CoerceText", true);
            builder.AddAttribute(4, "CoerceValue", true);
            builder.AddAttribute(5, "ResetValueOnEmptyText", true);
            builder.AddAttribute(6, "SelectValueOnTab", true);
            builder.AddAttribute(7, "Placeholder", "Search for an item");
            builder.AddAttribute(8, "Label", Label);
            // Value is set to default on every render, so the input empties after each pick and
            // the pick shows only as a chip.
            builder.AddAttribute(9, "Value", default(TViewModel));
            builder.AddAttribute(10, "Validation", (object)new Func<TViewModel, IEnumerable<string>>(ValidateMultiSelect));
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<TViewModel>(this, new Action<TViewModel>(ValueAdded)));
            // A null MaxItems sets no limit on the number of dropdown entries.
            builder.AddAttribute(12, "MaxItems", (int?)null);
            builder.AddAttribute(13, "Margin", Margin.Dense);
            builder.AddAttribute(14, "ReadOnly", !Editable);
            // The cancellation token is discarded, so each search runs to the end.
            builder.AddAttribute(15, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<TViewModel>>>((s, _) => AutoCompleteSearch(s)));
            builder.AddAttribute(16, "ItemDisabledFunc", new Func<TViewModel, bool>(AutoCompleteDisabledSearch));
            builder.AddAttribute(17, "ToStringFunc", new Func<TViewModel, string>(AutoCompleteToString));
            builder.AddAttribute(18, "OnlyValidateIfDirty", true);
            // Shown in the popover while a search is still running: a small spinner with
            // "Loading..." in a read-only list.
            builder.AddAttribute(19, "ProgressIndicatorInPopoverTemplate", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<MudList<string>>(20);
                listBuilder.AddAttribute(21, "ReadOnly", true);
                listBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudListItem<string>>(23);
                    itemBuilder.AddAttribute(24, "ChildContent", (RenderFragment)(progressBuilder =>
                    {
                        progressBuilder.OpenComponent<MudProgressCircular>(25);
                        progressBuilder.AddAttribute(26, "Size", Size.Small);
                        progressBuilder.AddAttribute(27, "Indeterminate", true);
                        progressBuilder.AddAttribute(28, "Color", Color.Primary);
                        progressBuilder.CloseComponent();
                        progressBuilder.AddMarkupContent(29, "\n                Loading...\n            ");
                    }));
                    itemBuilder.CloseComponent();
                }));
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // Adds one chip per selected item after the autocomplete, in the order of the
            // collection.
            foreach (var selectedViewModel in SelectedViewModels)
            {
                string text = AutoCompleteToString(selectedViewModel);
                builder.OpenComponent<MudChip<string>>(30);
                builder.AddAttribute(31, "Text", text);
                builder.AddAttribute(32, "Variant", Variant.Outlined);
                // The lambda captures this iteration's item, because each foreach iteration has
                // its own variable, so each chip removes its own item.
                builder.AddAttribute(33, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, new Func<Task>(() => ValueRemoved(selectedViewModel))));
                builder.AddAttribute(34, "Disabled", !Editable);
                builder.CloseComponent();
            }
        }
    }
}
