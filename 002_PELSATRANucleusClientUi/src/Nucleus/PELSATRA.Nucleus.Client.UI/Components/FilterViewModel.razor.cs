/*
 * Provides a Blazor filter drawer that narrows the Models parameter down to the ViewableModels
 * parameter using filters the user builds. Filterable fields come from the generic field list. The
 * user adds one filter per field and edits its values with an editor chosen by the field's
 * property type. Apply saves the filters to browser storage under the page's relative path,
 * compiles them into one predicate and refilters the models. Saved filters are restored on
 * initialization, when status names are also loaded for work orders and work order tasks so status
 * filters and suggestions can turn status ids into names. The _filters dictionary is the shared
 * state that the render methods, the value callbacks, the expression builder and storage all read
 * or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

using Humanizer;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

using Newtonsoft.Json;

using NLog;

using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Extensions;
using PELSATRA.Nucleus.Services;

#nullable enable

namespace PELSATRA.Nucleus.Client.UI.Components
{
    /// <typeparam name="TViewModel">   Type of the view model. </typeparam>
    [Authorize]
    public class FilterViewModel<TViewModel> : BaseGeneric<TViewModel>, IMultiGeneric<TViewModel>, IGeneric<TViewModel> where TViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// The logger is created on first use, so a component that never logs never asks NLog for
        /// the FilterArea logger.
        /// </summary>
        private readonly Lazy<ILogger> _logger = new(() => LogManager.GetLogger("FilterArea"));

        /// <summary>
        /// Maps a field's DisplayName to its chosen values. Date and decimal editors keep two slots
        /// (start or minimum at 0, end or maximum at 1), bool editors keep one tri-state slot at 0,
        /// and every other field keeps a list of alternatives. The whole dictionary is what Apply
        /// serializes to storage.
        /// </summary>
        private Dictionary<string, List<object?>> _filters = new();
        /// <summary>
        /// Status rows that map status ids to names, filled in OnInitializedAsync for the two work
        /// order view model types and left empty for any other type.
        /// </summary>
        private IEnumerable<WorkRequestTypeStatusViewModel> _statuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        #endregion Fields

        #region Properties

        /// <summary>
        /// Keys the stored filters by the current URI relative to the app base, so pages at
        /// different paths keep and restore separate filter sets.
        /// </summary>
        private string StorageKey => NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";

        /// <summary>   Gets or sets the child content. </summary>
        /// <value> The child content. </value>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>   Gets or sets the models. </summary>
        /// <value> The models. </value>
        [Parameter]
        public IEnumerable<TViewModel> Models { get; set; } = Enumerable.Empty<TViewModel>();

        /// <summary>   Gets or sets the viewable models changed. </summary>
        /// <value> The viewable models changed. </value>
        [Parameter]
        public EventCallback<IEnumerable<TViewModel>> ViewableModelsChanged { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Supplies the work request statuses that OnInitializedAsync loads for WorkOrderViewModel.
        /// </summary>
        [Inject]
        private IWorkRequestPipelineService PipelineService { get; set; }

        /// <summary>
        /// Reads, writes and removes the serialized filter dictionary under StorageKey, with
        /// persist set to false on every call in this component.
        /// </summary>
        [Inject]
        private IBrowserStorageService StorageService { get; set; }

        /// <summary>   Gets or sets the viewable models. </summary>
        /// <value> The viewable models. </value>
        [Parameter]
        public IEnumerable<TViewModel> ViewableModels { get; set; } = Enumerable.Empty<TViewModel>();

        #endregion Properties

        #region Methods

        /// <summary>   Executes the initialized action. </summary>
        protected override void OnInitialized()
        {
            // Fields must be set here, before OnInitializedAsync runs, because restoring saved
            // filters looks their keys up in this list.
            Fields = IGenericField<TViewModel>.Create(this);
            // Only fields marked with FilterableAttribute can be filtered; DisplayOrder fixes
            // their order in Fields, while the add-filter dropdown sorts them by name instead.
            Fields = Fields.Where(fi => fi.Attributes.Any(a => a is FilterableAttribute))
                .OrderBy(fi => fi.DisplayOrder).ToList();
        }

        /// <summary>   Executes the initialized asynchronous action. </summary>
        /// <returns>   An asynchronous result. </returns>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // The raw string is read first so that a missing or empty entry skips the typed
                // read entirely.
                var x = await StorageService.Get(StorageKey, persist: false);
                _logger.Value.Trace($"FilterJson: {x}");
                if (!string.IsNullOrEmpty(x))
                {
                    // A null result from the typed read becomes an empty dictionary, so the loop
                    // below simply adds nothing.
                    var filters = (await StorageService.Get<Dictionary<string, List<object?>>>(StorageKey, persist: false))
                        ?? new Dictionary<string, List<object?>>();
                    foreach (var filter in filters)
                    {
                        // Saved keys whose field is no longer in Fields, or is not a multi-value
                        // field, are dropped rather than restored.
                        if (Fields.FirstOrDefault(f => f.DisplayName == filter.Key) is IMultiGenericField<TViewModel>)
                        {
                            // _filters is still empty at this point and the source keys come from
                            // a dictionary, so Add cannot meet a duplicate key.
                            _filters.Add(filter.Key, filter.Value);
                        }
                    }
                    // The filtering panel starts expanded only when at least one saved filter
                    // survived the check above.
                    _isFilteringExpanded = _filters.Any();
                    StateHasChanged();
                }
            }
            catch (Exception)
            {
                // Any failure while reading or parsing the stored value discards the entry, so the
                // same entry is not read again on the next load.
                await StorageService.Remove(StorageKey, persist: false);
            }
            finally
            {
                // Runs whether or not restoring succeeded, so statuses still load after a bad
                // stored entry.
                Type viewModelType = typeof(TViewModel);
                // The status source depends on the view model type; pattern guards compare the
                // Type values because typeof results can't be used as constant case labels.
                switch (viewModelType)
                {
                    // Work order statuses keep their work request type id, because both the Status
                    // filter and SearchItems match a status by type id and status id together.
                    case var cs when cs == typeof(WorkOrderViewModel):
                        // The service results are copied into new status rows and materialized
                        // with ToList, so every later lookup walks a fixed list.
                        _statuses = (await PipelineService.GetWorkRequestStatues())
                            .Select(s => new WorkRequestTypeStatusViewModel { StatusId = s.StatusId, Name = s.Name, WorkRequestTypeId = s.WorkRequestTypeId })
                            .ToList();
                        StateHasChanged();
                        break;

                    case var cs when cs == typeof(WorkOrderTaskViewModel):
                        // Task statuses are built by reflection over WorkOrderStatus, including
                        // inherited members: every public static constant (a literal that is not
                        // readonly) whose name contains Id becomes one status row.
                        var statusFields = typeof(WorkOrderStatus)
                            .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                            .Where(fi => fi is { IsLiteral: true, IsInitOnly: false } && fi.Name.Contains("Id"));
                        var viewStatuses = new List<WorkRequestTypeStatusViewModel>();
                        foreach (var field in statusFields)
                        {
                            // The constant's value, converted to int, is the status id, and the
                            // name is the field name with every occurrence of Id removed; these
                            // rows carry no work request type id.
                            viewStatuses.Add(new WorkRequestTypeStatusViewModel { StatusId = Convert.ToInt32(field.GetValue(null)), Name = field.Name.Replace("Id", "") });
                        }
                        _statuses = viewStatuses.OrderBy(s => s.Id);
                        StateHasChanged();
                        break;

                    // Any other view model type keeps an empty status list, which leaves Status
                    // names for it unresolved.
                    default:
                        /* intentionally not handled */
                        break;
                }
            }
        }

        /// <summary>   Executes the parameters set asynchronous action. </summary>
        /// <returns>   An asynchronous result. </returns>
        protected override async Task OnParametersSetAsync()
        {
            // Runs on every parameter update, so a new Models or ViewableModels value is
            // refiltered with the current predicate and the parent is told only if the visible ids
            // change.
            await base.OnParametersSetAsync();
            await UpdateViewableModels();
        }

        /// <summary>   Renders the filter drawer. </summary>
        /// <param name="builder">  The render tree builder. </param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The drawer is built by hand with RenderTreeBuilder; each sequence number must stay
            // fixed for its source position so Blazor's diff can match frames between renders, and
            // reusing or reordering numbers would break that matching.
            builder.OpenComponent<MudDrawer>(0);
            builder.AddAttribute(1, "ClipMode", DrawerClipMode.Always);
            builder.AddAttribute(2, "Anchor", Anchor.End);
            builder.AddAttribute(3, "Variant", DrawerVariant.Mini);
            builder.AddAttribute(4, "Class", "overflow-auto");
            builder.AddAttribute(5, "Style", $"background: {Colors.Gray.Lighten3}; color: {Colors.Shades.Black};");
            builder.AddAttribute(6, "Width", "400px");
            // Open is bound two ways through OpenChanged, which writes _isOpen back when the
            // drawer changes its own state.
            builder.AddAttribute(7, "Open", _isOpen);
            builder.AddAttribute(8, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => _isOpen = value));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(drawerBuilder =>
            {
                drawerBuilder.OpenComponent<MudNavMenu>(10);
                drawerBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(menuBuilder =>
                {
                    menuBuilder.OpenComponent<MudNavLink>(12);
                    menuBuilder.AddAttribute(13, "Style", "min-height:48px");
                    menuBuilder.AddAttribute(14, "Class", "mud-theme-tertiary");
                    menuBuilder.AddAttribute(15, "Icon", Icons.Material.Filled.FilterList);
                    // The header link toggles _isOpen, and the filter panel below is rendered only
                    // while _isOpen is true.
                    menuBuilder.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isOpen = !_isOpen));
                    menuBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(linkBuilder =>
                    {
                        linkBuilder.OpenComponent<MudText>(18);
                        linkBuilder.AddAttribute(19, "Align", Align.Center);
                        linkBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(21, "Filters")));
                        linkBuilder.CloseComponent();
                    }));
                    menuBuilder.CloseComponent();
                }));
                drawerBuilder.CloseComponent();

                if (_isOpen)
                {
                    drawerBuilder.OpenComponent<MudPaper>(22);
                    drawerBuilder.AddAttribute(23, "Elevation", 0);
                    drawerBuilder.AddAttribute(24, "Width", "100%");
                    drawerBuilder.AddAttribute(25, "Class", "pa-2");
                    drawerBuilder.AddAttribute(26, "Style", "background: " + Colors.Shades.Transparent);
                    // The panel body is delegated to BuildFilterPanel, passed as a RenderFragment
                    // so it renders inside the paper component's content.
                    drawerBuilder.AddAttribute(27, "ChildContent", (RenderFragment)BuildFilterPanel);
                    drawerBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void BuildFilterPanel(RenderTreeBuilder builder)
        {
            // Extra content from the parent is shown above the filters only when the parent
            // supplies it.
            if (ChildContent != null)
            {
                builder.OpenComponent<MudStack>(28);
                builder.AddAttribute(29, "Class", "mb-2");
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(stackBuilder => stackBuilder.AddContent(31, ChildContent)));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudExpansionPanels>(32);
            builder.AddAttribute(33, "Dense", true);
            builder.AddAttribute(34, "Elevation", 0);
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(panelsBuilder =>
            {
                panelsBuilder.OpenComponent<MudExpansionPanel>(36);
                panelsBuilder.AddAttribute(37, "Class", "ma-0 px-0 pt-0 pb-2");
                panelsBuilder.AddAttribute(38, "Text", "Filtering");
                // Expanded starts from _isFilteringExpanded, which OnInitializedAsync sets when
                // saved filters exist and Clear resets to false.
                panelsBuilder.AddAttribute(39, "Expanded", _isFilteringExpanded);
                panelsBuilder.AddAttribute(40, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => _isFilteringExpanded = value));
                panelsBuilder.AddAttribute(41, "ChildContent", (RenderFragment)BuildFilterList);
                panelsBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFilterList(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(42);
            builder.AddAttribute(43, "Style", "max-height: 600px");
            builder.AddAttribute(44, "Class", "overflow-auto");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                // One editor block is emitted per active filter in dictionary order; a key with no
                // matching field is skipped without rendering anything.
                foreach (var filter in _filters)
                {
                    var key = filter.Key;
                    var values = filter.Value;
                    var field = Fields.FirstOrDefault(f => f.DisplayName == key);
                    if (field != null)
                    {
                        stackBuilder.OpenComponent<MudStack>(46);
                        stackBuilder.AddAttribute(47, "Spacing", 0);
                        // The fragment closes over this iteration's key, field and values list;
                        // the list is the same instance held in _filters, so editors that add
                        // slots to it change the filter state directly.
                        stackBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(filterBuilder => BuildFilterEditor(filterBuilder, key, field, values)));
                        stackBuilder.CloseComponent();
                    }
                }
            }));
            builder.CloseComponent();

            // Value is fixed to null, so the dropdown shows no selection; picking a field calls
            // AddFilter with its DisplayName and the next render shows the placeholder again.
            builder.OpenComponent<MudSelect<IGenericField<TViewModel>>>(138);
            builder.AddAttribute(139, "Class", "my-2 m");
            builder.AddAttribute(140, "Value", (IGenericField<TViewModel>?)null);
            builder.AddAttribute(141, "ValueChanged", EventCallback.Factory.Create<IGenericField<TViewModel>>(this, f => AddFilter(f.DisplayName)));
            builder.AddAttribute(142, "Variant", Variant.Filled);
            builder.AddAttribute(143, "Margin", Margin.Dense);
            builder.AddAttribute(144, "Placeholder", "Select a filter");
            builder.AddAttribute(145, "Dense", true);
            builder.AddAttribute(146, "ChildContent", (RenderFragment)(selectBuilder =>
            {
                // Only fields without an active filter are offered, sorted by DisplayName, so
                // AddFilter never receives a key that is already present.
                foreach (var field in Fields.Where(f => !_filters.Keys.Any(k => k == f.DisplayName)).OrderBy(f => f.DisplayName))
                {
                    // RequestType and TaskType are never offered in this dropdown.
                    if (field.DisplayName == "RequestType" || field.DisplayName == "TaskType") continue;

                    selectBuilder.OpenComponent<MudSelectItem<IGenericField<TViewModel>>>(147);
                    selectBuilder.AddAttribute(148, "Value", field);
                    // The name is humanized and title-cased only for display; the item value is
                    // the field object itself.
                    selectBuilder.AddAttribute(149, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(150, field.DisplayName.Humanize().Titleize())));
                    selectBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(152);
            builder.AddAttribute(153, "Row", true);
            builder.AddAttribute(154, "Justify", Justify.SpaceBetween);
            builder.AddAttribute(155, "Class", "mt-2");
            builder.AddAttribute(156, "ChildContent", (RenderFragment)(buttonsBuilder =>
            {
                buttonsBuilder.OpenComponent<MudButton>(157);
                buttonsBuilder.AddAttribute(158, "Variant", Variant.Filled);
                buttonsBuilder.AddAttribute(159, "FullWidth", true);
                buttonsBuilder.AddAttribute(160, "Color", Color.Primary);
                // Both buttons are disabled while no filter exists, so Apply and Clear only run
                // with at least one key present.
                buttonsBuilder.AddAttribute(161, "Disabled", !_filters.Any());
                buttonsBuilder.AddAttribute(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
                buttonsBuilder.AddAttribute(163, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(164, "Apply")));
                buttonsBuilder.CloseComponent();

                buttonsBuilder.OpenComponent<MudButton>(166);
                buttonsBuilder.AddAttribute(167, "Variant", Variant.Filled);
                buttonsBuilder.AddAttribute(168, "FullWidth", true);
                buttonsBuilder.AddAttribute(169, "Color", Color.Error);
                buttonsBuilder.AddAttribute(170, "Disabled", !_filters.Any());
                buttonsBuilder.AddAttribute(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
                buttonsBuilder.AddAttribute(172, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(173, "Clear all")));
                buttonsBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFilterEditor(RenderTreeBuilder builder, string key, IGenericField<TViewModel> field, List<object?> values)
        {
            // The header row pairs a delete button, which drops the whole filter with all its
            // values, with the field's humanized name.
            builder.OpenComponent<MudStack>(49);
            builder.AddAttribute(50, "Row", true);
            builder.AddAttribute(51, "Justify", Justify.FlexStart);
            builder.AddAttribute(52, "AlignItems", AlignItems.Center);
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(headerBuilder =>
            {
                headerBuilder.OpenComponent<MudIconButton>(54);
                headerBuilder.AddAttribute(55, "Title", "Delete");
                headerBuilder.AddAttribute(56, "Icon", Icons.Material.Filled.Delete);
                headerBuilder.AddAttribute(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFilter(key)));
                headerBuilder.AddAttribute(58, "Size", Size.Small);
                headerBuilder.CloseComponent();

                headerBuilder.OpenComponent<MudText>(60);
                headerBuilder.AddAttribute(61, "Typo", Typo.body1);
                headerBuilder.AddAttribute(62, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(63, field.DisplayName.Humanize().Titleize())));
                headerBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // The editor below is chosen by the field's property type: a date range, a tri-state
            // check box, a decimal range, or an autocomplete with chips for everything else.
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", " ml-5 pl-5");

            var propertyType = field.PropertyType;
            if (propertyType == typeof(DateTime?) || propertyType == typeof(DateTime))
            {
                DateTime? start = null;
                DateTime? end = null;
                // A new date filter gets two null slots, start then end, added through
                // _filters[key], which is the same list as values; the pickers' indexed writes at
                // 0 and 1 then replace slots instead of appending.
                if (!values.Any())
                {
                    _filters[key].Add(null);
                    _filters[key].Add(null);
                }
                else
                {
                    // The as operator turns a restored value that is not a DateTime into null, so
                    // that picker shows empty instead of throwing.
                    start = values[0] as DateTime?;
                    end = values[1] as DateTime?;
                }

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "Class", "d-flex flex-row flex-wrap");

                builder.OpenComponent<MudDatePicker>(69);
                builder.AddAttribute(70, "Label", "Start");
                builder.AddAttribute(71, "Date", start);
                // Start writes slot 0 and End writes slot 1; CreateFilterExpression reads them
                // back as the first and last values of the list.
                builder.AddAttribute(72, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => FilterValueChanged(key, v, 0)));
                builder.AddAttribute(73, "Editable", true);
                builder.AddAttribute(74, "Clearable", true);
                builder.AddAttribute(75, "Margin", Margin.Dense);
                builder.AddAttribute(76, "Variant", Variant.Filled);
                builder.AddAttribute(77, "IconSize", Size.Small);
                builder.CloseComponent();

                builder.OpenComponent<MudDatePicker>(79);
                builder.AddAttribute(80, "Label", "End");
                builder.AddAttribute(81, "Date", end);
                builder.AddAttribute(82, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => FilterValueChanged(key, v, 1)));
                builder.AddAttribute(83, "Editable", true);
                builder.AddAttribute(84, "Clearable", true);
                builder.AddAttribute(85, "Margin", Margin.Dense);
                builder.AddAttribute(86, "Variant", Variant.Filled);
                builder.AddAttribute(87, "IconSize", Size.Small);
                builder.CloseComponent();

                builder.CloseElement();
            }
            else if (propertyType == typeof(bool))
            {
                bool? isChecked = null;
                // A new bool filter gets one null slot, so an untouched check box leaves every
                // value null and the filter is skipped when compiled.
                if (!values.Any())
                {
                    values.Add(isChecked);
                }
                else
                {
                    // Convert.ToBoolean normalizes a restored value that is not already a bool,
                    // and turns a null slot into false.
                    isChecked = Convert.ToBoolean(values[0]);
                }

                builder.OpenComponent<MudCheckBox<bool?>>(88);
                builder.AddAttribute(89, "Value", isChecked);
                builder.AddAttribute(90, "ValueChanged", EventCallback.Factory.Create<bool?>(this, v => FilterValueChanged(key, v, 0)));
                // TriState lets the user cycle between true, false and null, and null leaves the
                // filter inactive.
                builder.AddAttribute(91, "TriState", true);
                builder.AddAttribute(92, "Dense", true);
                builder.AddAttribute(93, "Size", Size.Small);
                builder.CloseComponent();
            }
            else if (propertyType == typeof(decimal))
            {
                decimal? min = null;
                decimal? max = null;
                // Like dates, a new decimal filter is seeded with null minimum and maximum slots
                // so FilterValueChanged can write them by index.
                if (!values.Any())
                {
                    _filters[key].Add(null);
                    _filters[key].Add(null);
                }
                else
                {
                    // A restored number of another numeric type goes through Convert.ToDecimal,
                    // which also turns a null slot into 0.
                    min = values[0] is decimal minValue ? minValue : Convert.ToDecimal(values[0]);
                    max = values[1] is decimal maxValue ? maxValue : Convert.ToDecimal(values[1]);
                }

                builder.OpenComponent<MudStack>(94);
                builder.AddAttribute(95, "Row", true);
                builder.AddAttribute(96, "ChildContent", (RenderFragment)(rangeBuilder =>
                {
                    rangeBuilder.OpenComponent<MudNumericField<decimal?>>(97);
                    rangeBuilder.AddAttribute(98, "Label", "Min");
                    rangeBuilder.AddAttribute(99, "Value", min);
                    // The spin buttons move the value in steps of 0.5, for example from 1.0 to
                    // 1.5.
                    rangeBuilder.AddAttribute(100, "Step", (decimal?)0.5m);
                    rangeBuilder.AddAttribute(101, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => FilterValueChanged(key, v, 0)));
                    rangeBuilder.AddAttribute(102, "Margin", Margin.Dense);
                    rangeBuilder.AddAttribute(103, "Variant", Variant.Filled);
                    rangeBuilder.AddAttribute(104, "IconSize", Size.Small);
                    rangeBuilder.CloseComponent();

                    rangeBuilder.OpenComponent<MudNumericField<decimal?>>(106);
                    rangeBuilder.AddAttribute(107, "Label", "Max");
                    rangeBuilder.AddAttribute(108, "Value", max);
                    rangeBuilder.AddAttribute(109, "Step", (decimal?)0.5m);
                    rangeBuilder.AddAttribute(110, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => FilterValueChanged(key, v, 1)));
                    rangeBuilder.AddAttribute(111, "Margin", Margin.Dense);
                    rangeBuilder.AddAttribute(112, "Variant", Variant.Filled);
                    rangeBuilder.AddAttribute(113, "IconSize", Size.Small);
                    rangeBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                // The autocomplete starts empty on every render because Value is fixed to an empty
                // string; each pick appends to the list through FilterValueChanged with the
                // default index -1, and the chips below show what has been chosen.
                builder.OpenComponent<MudAutocomplete<string>>(114);
                builder.AddAttribute(115, "Value", "");
                builder.AddAttribute(116, "ValueChanged", EventCallback.Factory.Create<string>(this, v => FilterValueChanged(key, v)));
                builder.AddAttribute(117, "IconSize", Size.Small);
                builder.AddAttribute(118, "Clearable", true);
                builder.AddAttribute(119, "CoerceText", true);
                builder.AddAttribute(120, "ResetValueOnEmptyText", true);
                builder.AddAttribute(121, "Margin", Margin.Dense);
                builder.AddAttribute(122, "Dense", true);
                builder.AddAttribute(123, "MaxItems", (int?)null);
                builder.AddAttribute(124, "Variant", Variant.Filled);
                builder.AddAttribute(125, "Format", field.Format);
                // Suggestions come from SearchItems for this field's DisplayName; the cancellation
                // token passed in is ignored.
                builder.AddAttribute(126, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>((v, _) => SearchItems(field.DisplayName, v)));
                // Only the displayed text is title-cased; the raw value is what gets stored in the
                // filter.
                builder.AddAttribute(127, "ToStringFunc", new Func<string, string>(s => s.Titleize()));
                builder.CloseComponent();

                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "d-flex flex-row flex-wrap");
                // One chip is rendered per chosen value, and closing it removes that value from
                // the list by equality.
                foreach (var value in values)
                {
                    builder.OpenComponent<MudChip<string>>(131);
                    builder.AddAttribute(132, "Label", true);
                    builder.AddAttribute(133, "Color", Color.Default);
                    builder.AddAttribute(134, "Size", Size.Small);
                    builder.AddAttribute(135, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => RemoveFilterValue(key, value)));
                    builder.AddAttribute(136, "Text", Convert.ToString(value).Titleize());
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Adds an empty value list for the key; Dictionary.Add throws on an existing key, which
        /// the dropdown avoids by offering only fields without a filter.
        /// </summary>
        private void AddFilter(string key) => _filters.Add(key, new List<object?>());

        /// <summary>
        /// Saves the whole filter dictionary as JSON under StorageKey, then recompiles the
        /// predicate and refilters the models.
        /// </summary>
        private async void Apply()
        {
            await StorageService.Set(StorageKey, JsonConvert.SerializeObject(_filters), persist: false);
            // The predicate is rebuilt here because editing values changes only _filters, so edits
            // have no effect on an existing _filterFunc until Apply runs.
            _filterFunc = CreateFilterExpression();
            await UpdateViewableModels();
        }

        /// <summary>
        /// Removes the stored entry and every filter, collapses the panel and drops the predicate,
        /// so Filter passes every model and all of Models becomes visible again.
        /// </summary>
        private async void Clear()
        {
            await StorageService.Remove(StorageKey, persist: false);
            _filters.Clear();
            _isFilteringExpanded = false;
            _filterFunc = null;
            await UpdateViewableModels();
        }

        /// <summary>
        /// Compiles the active filters into one predicate: values inside a filter are joined with
        /// OrElse and separate filters with AndAlso. For example, a Status filter with names a and
        /// b plus a date filter with only a start gives (status is a OR status is b) AND date &gt;=
        /// start. Returns null only when there are no filters at all.
        /// </summary>
        private Func<TViewModel, bool>? CreateFilterExpression()
        {
            if (!_filters.Any()) return null;

            var parameter = Expression.Parameter(typeof(TViewModel), "item");
            Expression? filterExpression = null;

            foreach (var filter in _filters)
            {
                // skip filters that have only empty values
                if (filter.Value.All(o => o == null))
                {
                    // All on an empty list is true, so a filter that has no values at all is
                    // skipped as well.
                    continue;
                }
                // Keys whose field is not a multi-value field, or whose field has no backing
                // property, add no condition.
                var field = Fields.FirstOrDefault(f => f.DisplayName == filter.Key) as IMultiGenericField<TViewModel>;
                if (field == null) continue;

                var property = field.Property;
                if (property == null) continue;

                // Every branch below compares against this property read on the single item
                // parameter.
                var propertyExpression = Expression.Property(parameter, property); ;
                switch (field.DisplayName)
                {
                    // Assigned To splits the property's ToString on ", " and needs any chosen name
                    // to equal one of the parts; for example a value of A, B matches a filter
                    // value B but not the whole string A, B.
                    case "Assigned To":
                        {
                            // ToString is called on the property value, so a null property throws
                            // while the predicate runs, and Filter then counts that item as not
                            // matching.
                            var toStringCall = Expression.Call(propertyExpression, nameof(ToString), null);
                            var splitMethod = typeof(string).GetMethod(nameof(string.Split), new Type[] { typeof(string), typeof(StringSplitOptions) });
                            var delimiter = Expression.Constant(", ");
                            var stringSplitOptions = Expression.Constant(StringSplitOptions.RemoveEmptyEntries);
                            var splitCall = Expression.Call(toStringCall, splitMethod, delimiter, stringSplitOptions);

                            Expression? equalExpression = null;
                            foreach (var val in filter.Value)
                            {
                                // Each value becomes a constant explicitly typed as string, so
                                // that it matches the string form of Contains.
                                var constant = Expression.Constant(val, typeof(string));
                                // The generic Enumerable.Contains(IEnumerable<T>, T) overload is
                                // looked up and closed over string for each value.
                                var linqCall = OverloadedMethodFinderExtension.FindOverloadedMethodToCall(nameof(Enumerable.Contains), typeof(Enumerable),
                                    new[] { typeof(IEnumerable<string>), typeof(string) }).MakeGenericMethod(typeof(string));

                                var call = Expression.Call(instance: null, linqCall, splitCall, constant);
                                equalExpression = equalExpression == null ? call : Expression.OrElse(equalExpression, call);
                            }

                            if (equalExpression != null)
                            {
                                filterExpression = filterExpression == null ? equalExpression : Expression.AndAlso(filterExpression, equalExpression);
                            }

                            break;
                        }
                    case "Status":
                        {
                            // For tasks, the status id is passed through
                            // WorkOrderStatus.StatusIdToName and the resulting name must equal one
                            // of the chosen names.
                            if (typeof(TViewModel) == typeof(WorkOrderTaskViewModel))
                            {
                                var methodCallExpression = Expression.Call(typeof(WorkOrderStatus), nameof(BaseStatus<WorkOrderStatus>.StatusIdToName), null, propertyExpression);
                                Expression? statusExpression = null;
                                foreach (var val in filter.Value)
                                {
                                    var constant = Expression.Constant(val, typeof(string));
                                    var call = Expression.Equal(methodCallExpression, constant);
                                    statusExpression = statusExpression == null ? call : Expression.OrElse(statusExpression, call);
                                }

                                if (statusExpression != null)
                                {
                                    filterExpression = filterExpression == null ? statusExpression : Expression.AndAlso(filterExpression, statusExpression);
                                }
                            }
                            else if (typeof(TViewModel) == typeof(WorkOrderViewModel))
                            {
                                // create an expression that checks the matching status names from the _statuses collection
                                var param = Expression.Parameter(typeof(WorkRequestTypeStatusViewModel), "s");
                                var wrti = Expression.Property(param, nameof(WorkRequestTypeStatusViewModel.WorkRequestTypeId));
                                var sid = Expression.Property(param, nameof(WorkRequestTypeStatusViewModel.StatusId));
                                var name = Expression.Property(param, nameof(WorkRequestTypeStatusViewModel.Name));
                                var wtid = Expression.Property(parameter, nameof(WorkOrderViewModel.WorkOrderTypeId));
                                // The name comes from the first _statuses row whose type id equals
                                // the order's WorkOrderTypeId and whose status id equals the
                                // order's status. _statuses is embedded as a constant, so the
                                // compiled predicate uses the collection held at compile time;
                                // when no row matches, FirstOrDefault yields null, reading Name
                                // throws, and Filter treats the item as not matching.
                                var orderStatus = Expression.Property(Expression.Call(typeof(Enumerable), nameof(Enumerable.FirstOrDefault), new[] { typeof(WorkRequestTypeStatusViewModel) }
                                    , Expression.Constant(_statuses)
                                    , Expression.Lambda<Func<WorkRequestTypeStatusViewModel, bool>>(Expression.AndAlso(Expression.Equal(wrti, wtid), Expression.Equal(sid, propertyExpression)), param)), nameof(WorkRequestTypeStatusViewModel.Name));

                                Expression? statusExpression = null;
                                foreach (var val in filter.Value)
                                {
                                    var constant = Expression.Constant(val, typeof(string));
                                    var call = Expression.Equal(orderStatus, constant);
                                    statusExpression = statusExpression == null ? call : Expression.OrElse(statusExpression, call);
                                }

                                if (statusExpression != null)
                                {
                                    filterExpression = filterExpression == null ? statusExpression : Expression.AndAlso(filterExpression, statusExpression);
                                }
                            }
                            // For any other view model type a Status filter adds no condition.
                            break;
                        }

                    default:
                        {
                            Expression? equalExpression = null;
                            if (property.PropertyType == typeof(DateTime?) || property.PropertyType == typeof(DateTime))
                            {
                                // The first and last values are the Start and End slots; a value
                                // that is not a DateTime counts as unset, so either bound can be
                                // left open.
                                var firstValue = filter.Value.FirstOrDefault() as DateTime?;
                                var lastValue = filter.Value.LastOrDefault() as DateTime?;

                                if (firstValue.HasValue)
                                {
                                    Expression? start = null;
                                    // The constant is typed to the property's own type, because
                                    // expression comparisons need both sides of the same type; a
                                    // nullable property gets a lifted comparison.
                                    if (property.PropertyType == typeof(DateTime?))
                                    {
                                        start = Expression.Constant(firstValue, typeof(DateTime?));
                                    }
                                    else
                                    {
                                        start = Expression.Constant(firstValue.Value, typeof(DateTime));
                                    }
                                    equalExpression = Expression.GreaterThanOrEqual(propertyExpression, start);
                                }

                                if (lastValue.HasValue)
                                {
                                    // add one day so that the end date is inclusive to the selected date
                                    lastValue = lastValue.Value.AddDays(1);

                                    Expression? end = null;
                                    if (property.PropertyType == typeof(DateTime?))
                                    {
                                        end = Expression.Constant(lastValue, typeof(DateTime?));
                                    }
                                    else
                                    {
                                        end = Expression.Constant(lastValue.Value, typeof(DateTime));
                                    }
                                    // Comparing strictly before the day after the chosen end means
                                    // an End of the 10th compares against the 11th at midnight, so
                                    // an item at any time on the 10th passes.
                                    var lteCall = Expression.LessThan(propertyExpression, end);
                                    equalExpression = equalExpression == null ? lteCall : Expression.AndAlso(equalExpression, lteCall);
                                }
                            }
                            else if (property.PropertyType == typeof(decimal?)
                                || property.PropertyType == typeof(decimal)
                                || property.PropertyType == typeof(float?)
                                || property.PropertyType == typeof(float))
                            {
                                // Decimal and float ranges are inclusive at both ends; each bound
                                // is converted through decimal to the property's underlying type
                                // and typed as the property type, so a minimum of 2.5 on a float?
                                // property becomes a float? constant of 2.5.
                                var firstValue = filter.Value.FirstOrDefault();
                                var lastValue = filter.Value.LastOrDefault();

                                if (firstValue != null)
                                {
                                    var start = Expression.Constant(Convert.ChangeType(Convert.ToDecimal(firstValue), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType), property.PropertyType);
                                    equalExpression = Expression.GreaterThanOrEqual(propertyExpression, start);
                                }

                                if (lastValue != null)
                                {
                                    var end = Expression.Constant(Convert.ChangeType(Convert.ToDecimal(lastValue), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType), property.PropertyType);
                                    var call = Expression.LessThanOrEqual(propertyExpression, end);
                                    equalExpression = equalExpression == null ? call : Expression.AndAlso(equalExpression, call);
                                }
                            }
                            else if (property.PropertyType.IsEnum)
                            {
                                // Enum values are matched by name: a value that is not one of the
                                // enum's names is dropped without error, and the remaining names
                                // are joined with OrElse.
                                foreach (var val in filter.Value)
                                {
                                    if (val is not null && Enum.GetNames(property.PropertyType).Contains(val.ToString() ?? ""))
                                    {
                                        var constant = Expression.Constant(Enum.Parse(property.PropertyType, val.ToString() ?? ""), property.PropertyType);
                                        var call = Expression.Equal(propertyExpression, constant);
                                        equalExpression = equalExpression == null ? call : Expression.OrElse(equalExpression, call);
                                    }
                                }
                            }
                            else
                            {
                                foreach (var val in filter.Value)
                                {
                                    // Other types accept any non-null value: strings go through
                                    // the property type's TypeConverter, so "42" on an int
                                    // property becomes 42, and other values go through
                                    // Convert.ChangeType to the underlying type.
                                    if (val != null)
                                    {
                                        var typedValue = val is string s
                                            ? System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(s)
                                            : Convert.ChangeType(val, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                        // The constant is typed as the property type, so nullable
                                        // properties compare against a nullable constant.
                                        var constant = Expression.Constant(typedValue, property.PropertyType);
                                        var call = Expression.Equal(propertyExpression, constant);
                                        equalExpression = equalExpression == null ? call : Expression.OrElse(equalExpression, call);
                                    }
                                }
                            }
                            // A filter whose values produced no condition adds nothing, rather
                            // than excluding every item.
                            if (equalExpression != null)
                            {
                                filterExpression = filterExpression == null ? equalExpression : Expression.AndAlso(filterExpression, equalExpression);
                            }

                            break;
                        }
                }
            }
            if (filterExpression == null)
            {
                // When every filter was skipped the predicate is the constant true, so every item
                // passes.
                filterExpression = Expression.Constant(true);
            }

            var lambda = Expression.Lambda<Func<TViewModel, bool>>(filterExpression, parameter);
            // Compiling turns the tree into a delegate once per build, so Filter only has to
            // invoke it for each item.
            return lambda.Compile();
        }

        /// <summary>
        /// Holds the compiled predicate; it stays null until Apply or the first Filter call with
        /// filters present, and Clear sets it back to null.
        /// </summary>
        private Func<TViewModel, bool>? _filterFunc;
        private bool _isFilteringExpanded;
        /// <summary>
        /// Drives both the drawer's Open state and whether the filter panel is rendered at all.
        /// </summary>
        private bool _isOpen;

        /// <summary>
        /// Returns true without building anything when no filters exist; otherwise builds the
        /// predicate on first use and returns false for an item whose check throws, logging only
        /// the exception message at trace level.
        /// </summary>
        private bool Filter(TViewModel item)
        {
            if (_filters.Count == 0) return true;
            if (_filterFunc == null) _filterFunc = CreateFilterExpression();

            var result = false;
            try
            {
                result = _filterFunc.Invoke(item);
            }
            catch (Exception e)
            {
                _logger.Value.Trace(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Writes a value into a filter's list, creating the list first if the key is missing.
        /// Index -1 appends, as the autocomplete does; a non-negative index replaces that slot, or
        /// appends when the list is too short, so with one value in the list a write at index 1 or
        /// at index 3 both append and land in slot 1.
        /// </summary>
        private void FilterValueChanged(string key, object? value, int index = -1)
        {
            _logger.Value.Trace($"{nameof(FilterValueChanged)}: {key} {index} = {value}");
            if (!_filters.TryGetValue(key, out var filters))
            {
                filters = new List<object?>();
                _filters.Add(key, filters);
            }

            if (index == -1)
            {
                filters.Add(value);
            }
            else
            {
                if (filters.Count <= index)
                {
                    filters.Add(value);
                }
                else
                {
                    filters[index] = value;
                }
            }
        }

        private void RemoveFilter(string key)
        {
            // Drops the filter with all its values; the stored copy and the compiled predicate
            // change only on the next Apply or Clear.
            _logger.Value.Trace($"RemoveFilter: {key}");
            _filters.Remove(key);
        }

        private void RemoveFilterValue(string key, object? value)
        {
            // A null value is ignored, so null slots of range and check box filters are never
            // removed here.
            if (value == null) return;

            _logger.Value.Trace($"{nameof(RemoveFilterValue)}: {key} = {value}");
            if (_filters.TryGetValue(key, out var filters))
            {
                // List.Remove removes only the first value equal to the one given.
                filters.Remove(value);
            }
        }

        /// <summary>
        /// Builds autocomplete suggestions for one field by scanning every model in Models; the
        /// HashSet keeps each suggestion once, and the result is empty when the key has no
        /// multi-value field.
        /// </summary>
        private async Task<IEnumerable<string?>> SearchItems(string key, string value)
        {
            HashSet<string?> items = new();

            if (Fields.FirstOrDefault(f => f.DisplayName == key) is IMultiGenericField<TViewModel> field)
            {
                foreach (var model in Models)
                {
                    var modelValue = field.GetStringValue(model);

                    // ignore a value if already found
                    if (_filters.TryGetValue(key, out var values) && values is not null && values.Contains(modelValue)) continue;

                    // Status suggestions are names rather than ids: tasks map through
                    // WorkOrderStatus.StatusIdToName, and work orders through _statuses matched on
                    // both type id and status id.
                    if (key == "Status")
                    {
                        // if its a work order, we need to map back to the actual status record to get the name
                        var valueString = "";
                        if (model is WorkOrderTaskViewModel task)
                        {
                            valueString = WorkOrderStatus.StatusIdToName(task.StatusId);
                        }
                        else if (model is WorkOrderViewModel request)
                        {
                            valueString = _statuses.Where(s => s.WorkRequestTypeId == request.WorkOrderTypeId)
                                .FirstOrDefault(s => s.StatusId == request.StatusId)?.Name ?? "";
                        }

                        // An empty name is never suggested; otherwise matching is a
                        // case-insensitive substring test, so typing ab suggests any name that
                        // contains AB anywhere.
                        if (!string.IsNullOrEmpty(valueString) && valueString.Contains(value, StringComparison.OrdinalIgnoreCase))
                        {
                            items.Add(valueString);
                        }
                    }
                    else if (key == "Requestor")
                    {
                        // match when every word of the search appears in the requestor
                        var valueMatched = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .All(s => modelValue.Contains(s, StringComparison.OrdinalIgnoreCase));
                        // For example, a search of b a matches a value containing both b and a in
                        // any order and position.
                        if (valueMatched)
                        {
                            items.Add(modelValue!);
                        }
                    }
                    else if (key == "Assigned To")
                    {
                        // split the result into individual assignees
                        foreach (var person in modelValue.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(v => v.Trim()).ToList())
                        {
                            // Each trimmed assignee is suggested on its own, so a chosen value is
                            // a single name that the Assigned To filter then looks for among the
                            // parts split on ", ".
                            if (person.Contains(value, StringComparison.OrdinalIgnoreCase))
                            {
                                items.Add(person);
                            }
                        }
                    }
                    else
                    {
                        // Every other field suggests its whole string value when that value
                        // contains the search text, ignoring case.
                        if (modelValue.Contains(value, StringComparison.OrdinalIgnoreCase))
                        {
                            items.Add(modelValue);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Refilters Models and replaces ViewableModels only when the set of ids changes, so the
        /// parent is not notified when the visible set stays the same.
        /// </summary>
        private async ValueTask UpdateViewableModels()
        {
            var filteredModels = new List<TViewModel>();
            foreach (var model in Models)
            {
                if (Filter(model)) filteredModels.Add(model);
            }
            var union = ViewableModels.UnionBy(filteredModels, vm => vm.Id);
            var intersection = ViewableModels.IntersectBy(filteredModels.Select(v => v.Id), vm => vm.Id);
            // Union and intersection by Id have equal counts exactly when both sides hold the same
            // ids: current ids 1 and 2 against filtered ids 2 and 3 give 3 and 1, so the list
            // updates, while 1 and 2 against 1 and 2 give 2 and 2, so nothing happens.
            if (union.Count() != intersection.Count())
            {
                _logger.Value.Trace("Updating ViewableModels");
                ViewableModels = filteredModels;
                // The new list is also passed to ViewableModelsChanged, so the parent receives the
                // same list that was just assigned here.
                await ViewableModelsChanged.InvokeAsync(filteredModels);
            }
        }

        #endregion Methods
    }
}
