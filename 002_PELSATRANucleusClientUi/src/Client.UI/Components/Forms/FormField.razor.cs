/*
 * Renders one input for a single field of a generic form. It picks the control from the field's
 * attributes, declared type and current value: a status select, a single- or multi-select
 * autocomplete over view models loaded through ViewModelService, a date or date-time picker, a
 * checkbox, a decimal field, or the field's own editor template. OnInitialized reads the
 * property's attributes and decides multi-select mode. OnInitializedAsync loads the lookup list
 * and resolves the current selection from Field.Value, and OnParametersSet clears the loading
 * flag. Every control writes the user's choice straight back into Field.Value, and all output is
 * wrapped in an ErrorBoundary whose captured reference is checked for error content.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using ILogger = NLog.ILogger;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public class FormField<TModel> : ComponentBase, IDisposable
        where TModel : class
    {
        /// <summary>
        /// Supplies the lookup list for an InputAttribute's SourceType, both at initialization and
        /// lazily from AutoCompleteSearch.
        /// </summary>
        [Inject]
        public ViewModelService ViewModelService { get; set; }
        /// <summary>
        /// Only CurrentUser.Id is read here, to move the signed-in user to the top of user lookup
        /// lists.
        /// </summary>
        [Inject]
        private SessionState SessionState { get; set; }
        [Inject]
        private IMapper Mapper { get; set; }
        /// <summary>
        /// The field being edited. Every editor below assigns Field.Value directly, so the chosen
        /// value lands on this object.
        /// </summary>
        [Parameter]
        public IGenericFormField<TModel> Field { get; set; }
        [Parameter]
        public EventCallback<IGenericFormField<TModel>> FieldChanged { get; set; }
        /// <summary>
        /// Used only to call Refresh after a multi-select chip is removed.
        /// </summary>
        [Parameter]
        public BaseGeneric<TModel> Form { get; set; }
        /// <summary>
        /// For DateTime fields, true picks DateTimePicker and false picks the date-only
        /// MudDatePicker. The two store the picked value differently: the date-only picker converts
        /// to UTC and this one does not.
        /// </summary>
        [Parameter]
        public bool AddTime { get; set; } = false;
        /// <summary>
        /// Drives the asterisk on the multi-select label and the Required flags of the pickers and
        /// single autocomplete. ValidateMultiSelect checks Field.IsRequired instead.
        /// </summary>
        [Parameter]
        public bool IsRequired { get; set; } = false!;
        /// <summary>
        /// False makes every generated control read-only. For the editor-template fallback it
        /// cascades ParentReadOnly instead.
        /// </summary>
        [Parameter]
        public bool Editable { get; set; } = true;
        /// <summary>
        /// DataType annotation of the bound property, captured in OnInitialized; null when
        /// Field.Property is null or carries none.
        /// </summary>
        private DataTypeAttribute _dataType;
        /// <summary>
        /// Current pick of the single-select autocomplete. It is resolved from Field.Value once the
        /// lookup list is loaded and replaced in ValueChanged.
        /// </summary>
        private IViewModel _selectedViewModel;
        /// <summary>
        /// The null-conditional call makes disposal a no-op when no timer exists.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }
        private System.Threading.Timer _timer;
        /// <summary>
        /// Full lookup list for the InputAttribute's source type. It stays null until loaded, and
        /// the autocomplete branches render a skeleton while it is null.
        /// </summary>
        private IEnumerable<IViewModel> _viewModels;
        /// <summary>
        /// True only for properties with an InputAttribute whose declared type is a closed
        /// ICollection&lt;T&gt;. For example, ICollection&lt;int&gt; qualifies, but List&lt;int&gt;
        /// or IList&lt;int&gt; does not, because the generic definition must equal
        /// ICollection&lt;&gt;.
        /// </summary>
        private bool _isMultiSelect;
        /// <summary>
        /// Starts true so the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows a skeleton.
        /// </summary>
        private bool _loading = true;
        private InputAttribute _inputAttribute;
        protected override void OnInitialized()
        {
            _dataType = Field.Property?.GetCustomAttribute<DataTypeAttribute>();
            _inputAttribute = Field.Property?.GetCustomAttribute<InputAttribute>();
            // Both conditions use the property's reflected type, so a field without Property is
            // never multi-select.
            _isMultiSelect = _inputAttribute != null && Field.Property?.PropertyType.IsGenericType == true &&
                             Field.Property?.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>);
        }
        /// <summary>
        /// Blazor awaits this before calling OnParametersSet, so the selections resolved here are
        /// in place when _loading turns false.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _inputAttribute = Field.Property?.GetCustomAttribute<InputAttribute>();
            if (_inputAttribute != null)
            {
                var viewModels = await ViewModelService.GetViewModels(_inputAttribute.SourceType);
                _viewModels = viewModels;

                // The cast assumes a multi-select Value holds ints. For example, Value {3, 7}
                // against models with Ids 1 to 10 selects the two models with Ids 3 and 7.
                if (_isMultiSelect && Field.Value != null)
                {
                    _selectedViewModels = _viewModels.Where(m => ((ICollection<int>)Field.Value).Contains(m.Id)).ToList();
                }

                // Status fields are skipped because they render a MudSelect bound to the raw
                // value, not a view model. Id.Equals(object) needs the boxed Value to have the
                // same type as Id, so a boxed long 5 would not match Id 5.
                if (_selectedViewModel == null && Field.Value != null && Field.DisplayName != "Status")
                    _selectedViewModel = _viewModels?.FirstOrDefault(m => m.Id.Equals(Field.Value));
                // Requests a re-render after the async load, because the selection fields changed
                // outside an event handler.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs after initialization and again whenever the parent re-renders. A selection is only
        /// filled in while it is still empty, so a pick the user already made is not overwritten
        /// from the parameter value.
        /// </summary>
        protected override void OnParametersSet()
        {
                if (_viewModels != null)
                {
                    // Uses a type pattern rather than a cast, so a Value that is not an
                    // ICollection<int> skips multi-select resolution and falls to the
                    // single-select check.
                    if (_isMultiSelect && (_selectedViewModels == null || _selectedViewModels.Count == 0) &&
                        Field.Value is ICollection<int> value)
                    {
                        _selectedViewModels = _viewModels.Where(m => value.Contains(m.Id)).ToList();
                        StateHasChanged();
                    }
                    else if (_selectedViewModel == null && Field.Value != null && Field.DisplayName != "Status")
                        _selectedViewModel = _viewModels?.FirstOrDefault(m => m.Id.Equals(Field.Value));
                }

            // Cleared here, after the lookup list is loaded, so the next render swaps the skeleton
            // for the real control.
            _loading = false;
            // _errorBoundary is set by the reference capture in BuildRenderTree, so it is null on
            // the first pass and only logs after a render.
            if (_errorBoundary?.ErrorContent != null)
            {
                _logger.Error($"ErrorBoundary ErrorContent: {_errorBoundary.ErrorContent}");
            }
        }

        /// <summary>
        /// Builds a lazy LINQ pipeline. It applies the owner-based filter, then fixed filters
        /// chosen by substrings of the source type's name, then the typed query. MudAutocomplete
        /// enumerates the result, and the cancellation token it passes is ignored.
        /// </summary>
        private async Task<IEnumerable<IViewModel>> AutoCompleteSearch(string s)
        {
            if (_inputAttribute == null)
            {
                _inputAttribute = Field.Property?.GetCustomAttribute<InputAttribute>();
            }

            if (_inputAttribute != null)
            {
                // Loads the list here if a search starts before OnInitializedAsync has finished.
                if (_viewModels == null) _viewModels = await ViewModelService.GetViewModels(_inputAttribute.SourceType);
                // Snapshots the list so the filters below run over a fixed copy.
                var models = _viewModels.ToList().AsEnumerable();
                if (_inputAttribute.FilterByProperty != null)
                {
                    // Reads the property named by FilterByProperty from the owning object. For
                    // example, if that property is 12 on the owner, only models whose same-named
                    // property boxes to an equal 12 remain, and models lacking the property are
                    // dropped. A null owner value skips the filter.
                    var id = Field.Owner?.GetType()?.GetProperty(_inputAttribute.FilterByProperty)?.GetValue(Field.Owner);
                    if (id != null)
                    {
                        models = models.Where(m =>
                        {
                            var property = m.GetType().GetProperty(_inputAttribute.FilterByProperty);
                            if (property == null)
                            {
                                return false;
                            }
                            return property.GetValue(m)?.Equals(id) == true;
                        });
                        // Count() enumerates the pipeline once just for this log line, and it is
                        // enumerated again when results are consumed.
                        _logger.Debug($"Model count after filter: {models.Count()}");
                    }
                }

                if (_inputAttribute.SourceType.Name.Contains("WorkRequestType"))
                {
                    // When the owner is a BatchRequestInput, only entries whose Name is exactly
                    // "Manufacturing" remain.
                    if (Field.Owner?.GetType().Equals(typeof(BatchRequestInput)) ?? false)
                        models = models.Where(m =>
                        {
                            var property = m.GetType().GetProperty("Name");
                            if (property == null)
                            {
                                return false;
                            }
                            return property.GetValue(m)?.Equals("Manufacturing") == true;
                        });
                }

                if (_inputAttribute.SourceType.Name.Contains("WorkRequestType"))
                {
                    // For WorkOrderInput owners the opposite holds: "Manufacturing" is removed.
                    // Entries with a null Name stay because null != true, and types without a Name
                    // property are dropped.
                    if (Field.Owner?.GetType().Equals(typeof(WorkOrderInput)) ?? false)
                        models = models.Where(m =>
                        {
                            var property = m.GetType().GetProperty("Name");
                            if (property == null)
                            {
                                return false;
                            }
                            return property.GetValue(m)?.Equals("Manufacturing") != true;
                        });
                }

                // Matches any source type whose name contains "User". It keeps entries whose
                // IsDisabled is false and whose StatusId equals 10. Entries lacking either
                // property are dropped.
                if (_inputAttribute.SourceType.Name.Contains("User"))
                {
                    models = models.Where(m =>
                    {
                        var property = m.GetType().GetProperty("IsDisabled");
                        if (property == null)
                        {
                            return false;
                        }
                        return property.GetValue(m)?.Equals(false) == true;
                    }).Where(m =>
                    {
                        var property = m.GetType().GetProperty("StatusId");
                        if (property == null)
                        {
                            return false;
                        }
                        return property.GetValue(m)?.Equals(10) == true;
                    });

                    // Finds the signed-in user among the remaining entries. This happens after the
                    // status filters, so a filtered-out current user is not found.
                    var router = models.FirstOrDefault(m =>
                    {
                        var property = m.GetType().GetProperty("Id");
                        if (property == null)
                        {
                            return false;
                        }
                        return property.GetValue(m).Equals(SessionState.CurrentUser.Id) == true;
                    });

                    // Removing the current user and prepending it reorders, for example, [A, Me,
                    // B] into [Me, A, B].
                    models = models.Where(m =>
                    {
                        var property = m.GetType().GetProperty("Id");
                        if (property == null)
                        {
                            return false;
                        }
                        return property.GetValue(m).Equals(SessionState.CurrentUser.Id) != true;
                    });
                    if (router != null)
                        models = models.Prepend(router);
                }

                // Project lookups keep only entries whose StatusId equals 40.
                if (_inputAttribute.SourceType.Name.Contains("Project"))
                {
                    models = models.Where(m =>
                    {
                        var property = m.GetType().GetProperty("StatusId");
                        if (property == null)
                        {
                            return false;
                        }
                        return property.GetValue(m)?.Equals(40) == true;
                    });
                }

                // Work order lookups drop entries whose StatusId is 6001 or 5000. A null StatusId
                // yields a null bool?, which is not true, so those entries are dropped as well.
                if (_inputAttribute.SourceType.Name.Contains("WorkOrder"))
                {
                    models = models.Where(m =>
                    {
                        var property = m.GetType().GetProperty("StatusId");
                        if (property == null)
                        {
                            return false;
                        }
                        var e = property.GetValue(m);
                        return (e == null ? (bool?)null : !e.Equals(6001)) == true;
                    }).Where(m =>
                    {
                        var property = m.GetType().GetProperty("StatusId");
                        if (property == null)
                        {
                            return false;
                        }
                        var j = property.GetValue(m);
                        return (j == null ? (bool?)null : !j.Equals(5000)) == true;
                    });
                }

                // An empty or null query returns everything that survived the fixed filters.
                if (!string.IsNullOrEmpty(s))
                {
                    if (_inputAttribute.SourceType.Name.Contains("User"))
                    {
                        models = models.Where(m =>
                        {
                            var firstName = m.GetType().GetProperty("FirstName")?.GetValue(m)?.ToString() ?? "";
                            var lastName = m.GetType().GetProperty("LastName")?.GetValue(m)?.ToString() ?? "";

                            // Each space-separated term must appear somewhere in "First, Last",
                            // ignoring case and order. For example, "smi ann" matches Ann Smith,
                            // while "ann jones" does not.
                            return s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                .All(str => (firstName + ", " + lastName).Contains(str, StringComparison.OrdinalIgnoreCase));
                        });
                    }
                    else
                    {
                        models = models.Where(m =>
                        {
                            // Other types match when Name contains the whole query as one
                            // substring. Entries without a Name never match.
                            return m.GetType().GetProperty("Name")?.GetValue(m)?.ToString()?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false;
                        });
                    }
                }
                return models;
            }

            // A field without an InputAttribute offers no suggestions.
            return Enumerable.Empty<IViewModel>();
        }

        /// <summary>
        /// Greys out entries already chosen in the multi-select, comparing by Id, so the same model
        /// cannot be added twice from the list.
        /// </summary>
        private bool AutoCompleteDisabledSearch(IViewModel viewModel)
        {
            return _selectedViewModels.Any(v => v.Id == viewModel.Id);
        }

        /// <summary>
        /// Shared by the autocompletes and the chips. Types whose name contains "User" show "First
        /// Last", WorkOrderViewModel uses its own ToString, all others show Name, and null shows an
        /// empty string.
        /// </summary>
        private string AutoCompleteToString(IViewModel model)
        {
            if (model == null) return "";
            var type = model.GetType();
            if (type.Name.Contains("User"))
            {
                var firstName = type.GetProperty("FirstName")?.GetValue(model)?.ToString() ?? "";
                var lastName = type.GetProperty("LastName")?.GetValue(model)?.ToString() ?? "";
                return firstName + " " + lastName;
            }
            else if (type.Name.Equals("WorkOrderViewModel"))
                return model.ToString() ?? "";

            return type.GetProperty("Name")?.GetValue(model)?.ToString() ?? "";
        }

        private string StatusToString(IEnumerable<FieldInfo> statuses, object value)
        {
            // statuses are the public static fields of the source type, matched by comparing
            // string forms. For example, a value of 3 matches a field holding 3.
            var status = statuses.FirstOrDefault(s => s.GetValue(null)?.ToString() == value.ToString());
            if (status == null || status.Name == null || status.Name.Replace("Id", "") == null)
            {
                return "";
            }

            // Replace strips every "Id" occurrence from the field name before humanizing. For
            // example, OnHoldId becomes "OnHold", then "On Hold".
            var statusName = status.Name.Replace("Id", "");
            var humanizedStatusName = statusName.Humanize().Titleize();
            return humanizedStatusName;
        }

        private void ValueChanged(IViewModel viewModel)
        {
            // Reference comparison. Re-selecting the same instance changes nothing.
            if (viewModel != _selectedViewModel)
            {
                _logger.Debug($"SelectedValue: {_selectedViewModel?.Id}");
                _logger.Debug($"Value changed to {viewModel?.Id}");
                _selectedViewModel = viewModel;
                // Stores the model's Id, or 0 when the box is cleared, rather than null.
                Field.Value = viewModel != null ? viewModel.Id : 0;
            }
        }

        private readonly ILogger _logger = LogManager.GetLogger("FormFieldComponent");
        /// <summary>
        /// Starts as an empty list so validation, the disabled check and chip rendering work before
        /// anything loads.
        /// </summary>
        private ICollection<IViewModel> _selectedViewModels = new List<IViewModel>();
        private void ValueAdded(IViewModel viewModel)
        {
            // The multi-select autocomplete's Value is reset to null on every render, so a
            // clearing event arrives here as null and is ignored.
            if (viewModel == null) return;
            _selectedViewModels.Add(viewModel);
            UpdateListFieldValue();
        }
        private async Task ValueRemoved(IViewModel viewModel)
        {
            // Removes the instance the chip was built from, then rebuilds the id list and asks the
            // owning form to re-render.
            _selectedViewModels.Remove(viewModel);
            UpdateListFieldValue();
            Form.Refresh();
        }
        private void UpdateListFieldValue()
        {
            // Rewrites Field.Value as a new List<int> of Ids in selection order.
            Field.Value = _selectedViewModels.Select(v => v.Id).ToList();
        }

        /// <summary>
        /// The value argument is ignored, because validity depends on the chip list. For example, a
        /// required field named "Tags" with no chips yields "At least one Tag required".
        /// </summary>
        private IEnumerable<string> ValidateMultiSelect(IViewModel value)
        {
            if (_selectedViewModels.Count == 0 && Field.IsRequired)
            {
                yield return "At least one " + Field.DisplayName.Singularize() + " required";
                yield break;
            }
            yield break;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Every field renders inside an ErrorBoundary, so an exception in one field's content
            // is contained by that boundary and does not reach the rest of the form.
            builder.OpenComponent<ErrorBoundary>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildFieldContent);
            // Sequence 120 is outside the ranges used by BuildFieldContent, keeping the capture
            // distinct in the diff.
            builder.AddComponentReferenceCapture(120, value => _errorBoundary = (ErrorBoundary)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match returns. The order is: loading
        /// skeleton, InputAttribute fields, DateTime, bool, decimal value, then the editor
        /// template.
        /// </summary>
        private void BuildFieldContent(RenderTreeBuilder builder)
        {
            if (_loading)
            {
                builder.OpenComponent<MudSkeleton>(2);
                builder.AddAttribute(3, "SkeletonType", SkeletonType.Text);
                builder.AddAttribute(4, "Width", "100%");
                builder.AddAttribute(5, "Height", "100%");
                builder.CloseComponent();
                return;
            }

            // Reads the attribute from Field.Attributes, while initialization read it from
            // Field.Property. An attribute without SourceType renders nothing.
            if (Field.Attributes.Any(a => a is InputAttribute))
            {
                var inputAttribute = Field.Attributes.FirstOrDefault(a => a is InputAttribute) as InputAttribute;
                if (inputAttribute?.SourceType == null)
                {
                    return;
                }

                // Humanize then Titleize turns a display name such as "WorkType" into "Work Type".
                var label = Field.DisplayName.Humanize().Titleize();

                if (Field.DisplayName == "Status")
                {
                    // The options come from static fields that pair a name with its Id companion.
                    var statuses = inputAttribute.SourceType.GetFields(BindingFlags.Static | BindingFlags.Public);
                    builder.OpenComponent<MudSelect<object>>(6);
                    builder.AddAttribute(7, "Value", Field.Value);
                    builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<object>(this, (object v) => { Field.Value = v; }));
                    builder.AddAttribute(9, "Label", label);
                    builder.AddAttribute(10, "ReadOnly", !Editable);
                    builder.AddAttribute(11, "ToStringFunc", new Func<object, string>(v => StatusToString(statuses, v)));
                    builder.AddAttribute(12, "Variant", Variant.Outlined);
                    builder.AddAttribute(13, "Margin", Margin.Dense);
                    builder.AddAttribute(14, "AutoFocus", true);
                    builder.AddAttribute(15, "ChildContent", (RenderFragment)(items =>
                    {
                        // Only fields without "Id" in their name are listed, in ascending order of
                        // their values. Each item's value is taken from the companion field, so
                        // fields Open and OpenId produce an item labelled "Open" whose value is
                        // OpenId's value.
                        var visibleStatuses = statuses
                            .Where(s => !s.Name.Contains("Id"))
                            .OrderByDirection(SortDirection.Ascending, v => v.GetValue(null));
                        foreach (var status in visibleStatuses)
                        {
                            items.OpenComponent<MudSelectItem<object>>(16);
                            items.AddAttribute(17, "Value", statuses.FirstOrDefault(s => s.Name == status.Name + "Id")?.GetValue(null));
                            items.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, status.Name)));
                            items.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                    return;
                }

                if (_viewModels != null && _isMultiSelect)
                {
                    var multiSelectLabel = label;
                    // The asterisk is appended to the label text here, because this autocomplete
                    // receives no Required attribute.
                    if (IsRequired)
                    {
                        multiSelectLabel += "*";
                    }

                    builder.OpenComponent<MudAutocomplete<IViewModel>>(20);
                    builder.AddAttribute(21, "Variant", Variant.Outlined);
                    builder.AddAttribute(22, "Clearable", true);
                    builder.AddAttribute(23, "CoerceText", true);
                    builder.AddAttribute(24, "CoerceValue", true);
                    builder.AddAttribute(25, "ResetValueOnEmptyText", true);
                    builder.AddAttribute(26, "SelectValueOnTab", true);
                    builder.AddAttribute(27, "Placeholder", "Search for an item");
                    builder.AddAttribute(28, "Label", multiSelectLabel);
                    // Always null, so the input clears after each pick. ValueChanged routes the
                    // pick to ValueAdded, and chips show the selection.
                    builder.AddAttribute(29, "Value", default(IViewModel));
                    builder.AddAttribute(30, "Validation", (object)new Func<IViewModel, IEnumerable<string>>(ValidateMultiSelect));
                    builder.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<IViewModel>(this, new Action<IViewModel>(ValueAdded)));
                    builder.AddAttribute(32, "MaxItems", default(int?));
                    builder.AddAttribute(33, "Margin", Margin.Dense);
                    builder.AddAttribute(34, "ReadOnly", !Editable);
                    builder.AddAttribute(35, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<IViewModel>>>((s, _) => AutoCompleteSearch(s)));
                    builder.AddAttribute(36, "ItemDisabledFunc", new Func<IViewModel, bool>(AutoCompleteDisabledSearch));
                    builder.AddAttribute(37, "ToStringFunc", new Func<IViewModel, string>(AutoCompleteToString));
                    builder.AddAttribute(38, "OnlyValidateIfDirty", true);
                    builder.AddAttribute(39, "ProgressIndicatorInPopoverTemplate", (RenderFragment)BuildLoadingIndicator);
                    builder.CloseComponent();

                    // Renders one chip per selected model. Closing a chip removes that model.
                    foreach (var selectedViewModel in _selectedViewModels)
                    {
                        var chipText = AutoCompleteToString(selectedViewModel);
                        builder.OpenComponent<MudChip<string>>(50);
                        builder.AddAttribute(51, "Text", chipText);
                        builder.AddAttribute(52, "Variant", Variant.Outlined);
                        // foreach gives each iteration its own variable, so each chip's close
                        // handler removes its own model.
                        builder.AddAttribute(53, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, async () => await ValueRemoved(selectedViewModel)));
                        builder.AddAttribute(54, "Disabled", !Editable);
                        builder.CloseComponent();
                    }
                }
                else if (_viewModels != null)
                {
                    builder.OpenComponent<MudAutocomplete<IViewModel>>(55);
                    builder.AddAttribute(56, "Variant", Variant.Outlined);
                    builder.AddAttribute(57, "Required", IsRequired);
                    builder.AddAttribute(58, "Clearable", true);
                    builder.AddAttribute(59, "CoerceText", true);
                    builder.AddAttribute(60, "CoerceValue", true);
                    builder.AddAttribute(61, "ResetValueOnEmptyText", true);
                    builder.AddAttribute(62, "SelectValueOnTab", true);
                    builder.AddAttribute(63, "Label", label);
                    // Bound to the resolved selection. Changes go through ValueChanged, which
                    // writes the Id back.
                    builder.AddAttribute(64, "Value", _selectedViewModel);
                    builder.AddAttribute(65, "ValueChanged", EventCallback.Factory.Create<IViewModel>(this, new Action<IViewModel>(ValueChanged)));
                    builder.AddAttribute(66, "MaxItems", default(int?));
                    builder.AddAttribute(67, "Margin", Margin.Dense);
                    builder.AddAttribute(68, "ReadOnly", !Editable);
                    builder.AddAttribute(69, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<IViewModel>>>((s, _) => AutoCompleteSearch(s)));
                    builder.AddAttribute(70, "ToStringFunc", new Func<IViewModel, string>(AutoCompleteToString));
                    builder.AddAttribute(71, "OnlyValidateIfDirty", true);
                    builder.AddAttribute(72, "ProgressIndicatorInPopoverTemplate", (RenderFragment)BuildLoadingIndicator);
                    builder.CloseComponent();
                }
                else
                {
                    // Shown while the lookup list for an InputAttribute field is still null.
                    builder.OpenComponent<MudSkeleton>(83);
                    builder.AddAttribute(84, "SkeletonType", SkeletonType.Text);
                    builder.AddAttribute(85, "Width", "100%");
                    builder.AddAttribute(86, "Height", "100%");
                    builder.CloseComponent();
                }
                return;
            }

            if (Field.PropertyType == typeof(DateTime) || Field.PropertyType == typeof(DateTime?))
            {
                // A boxed DateTime unboxes to DateTime?, and any other value gives null. The
                // stored value is shown in local time.
                var date = (Field.Value as DateTime?)?.ToLocalTime();
                if (AddTime)
                {
                    builder.OpenComponent<DateTimePicker>(87);
                    builder.AddAttribute(88, "Date", date);
                    // The date-time picker stores its value unconverted.
                    builder.AddAttribute(89, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? v) => { Field.Value = v; }));
                    builder.AddAttribute(90, "Required", IsRequired);
                    builder.AddAttribute(91, "IsReadOnly", !Editable);
                    builder.AddAttribute(92, "Label", Field.DisplayName.Humanize().Titleize());
                    builder.AddAttribute(93, "Margin", Margin.Dense);
                    builder.AddAttribute(94, "Variant", Variant.Outlined);
                    builder.CloseComponent();
                    return;
                }

                builder.OpenComponent<MudDatePicker>(95);
                builder.AddAttribute(96, "Date", date);
                // The date-only picker converts back to UTC before storing. For example, a local
                // date is shown, picked, and saved as its UTC instant.
                builder.AddAttribute(97, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? d) => { Field.Value = d?.ToUniversalTime(); }));
                builder.AddAttribute(98, "Label", Field.DisplayName.Humanize().Titleize());
                builder.AddAttribute(99, "Margin", Margin.Dense);
                builder.AddAttribute(100, "Variant", Variant.Outlined);
                builder.AddAttribute(101, "Editable", true);
                builder.AddAttribute(102, "Required", IsRequired);
                builder.AddAttribute(103, "ReadOnly", !Editable);
                builder.CloseComponent();
                return;
            }

            // Only non-nullable bool properties match. The checkbox works on bool? and writes a
            // bool? back.
            if (Field.PropertyType == typeof(bool))
            {
                var isChecked = Field.Value as bool?;
                builder.OpenComponent<MudCheckBox<bool?>>(104);
                builder.AddAttribute(105, "Value", isChecked);
                builder.AddAttribute(106, "ValueChanged", EventCallback.Factory.Create<bool?>(this, (bool? c) => { Field.Value = c; }));
                builder.AddAttribute(107, "Label", Field.DisplayName.Humanize().Titleize());
                builder.AddAttribute(108, "Dense", true);
                builder.AddAttribute(109, "ReadOnly", !Editable);
                builder.CloseComponent();
                return;
            }

            // Chosen by the runtime value, not the declared type, so a null decimal? falls through
            // to the editor template. The up/down arrows step by 0.25.
            if (Field.Value is decimal number)
            {
                builder.OpenComponent<MudNumericField<decimal>>(110);
                builder.AddAttribute(111, "Value", number);
                builder.AddAttribute(112, "Step", 0.25m);
                builder.AddAttribute(113, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal v) => { Field.Value = v; }));
                builder.AddAttribute(114, "Format", Field.Format);
                builder.AddAttribute(115, "Margin", Margin.Dense);
                builder.AddAttribute(116, "Variant", Variant.Outlined);
                builder.AddAttribute(117, "Label", Field.DisplayName);
                builder.AddAttribute(118, "ReadOnly", !Editable);
                builder.CloseComponent();
                return;
            }

            // Editable fields use the field's own template unchanged.
            if (Editable)
            {
                builder.AddContent(119, Field.EditorTemplate);
                return;
            }

            // The field's own editor: read-only through the MudBlazor inputs' cascading ParentReadOnly.
            builder.OpenComponent<CascadingValue<bool>>(121);
            builder.AddAttribute(122, "Name", "ParentReadOnly");
            builder.AddAttribute(123, "Value", true);
            builder.AddAttribute(124, "ChildContent", Field.EditorTemplate);
            builder.CloseComponent();
        }

        /// <summary>
        /// Shown in the autocomplete popover while SearchFunc is pending. It uses sequence numbers
        /// 40 to 49, which sit outside the main tree's ranges.
        /// </summary>
        private void BuildLoadingIndicator(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudList<string>>(40);
            builder.AddAttribute(41, "ReadOnly", true);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<MudListItem<string>>(43);
                list.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudProgressCircular>(45);
                    item.AddAttribute(46, "Size", Size.Small);
                    item.AddAttribute(47, "Indeterminate", true);
                    item.AddAttribute(48, "Color", Color.Primary);
                    item.CloseComponent();
                    item.AddMarkupContent(49, "\n                                Loading...\n                            ");
                }));
                list.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Error Logging
        /// </summary>
        private ErrorBoundary? _errorBoundary;
    }
}
