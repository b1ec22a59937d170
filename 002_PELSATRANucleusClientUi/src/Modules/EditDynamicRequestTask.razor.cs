/*
 * Blazor form for editing a work-order type and its list of typed "specifications" that are stored
 * as a JSON object in the model's AdditionalData. On first parameter set the JSON is parsed into
 * AdditionalInfo rows. Those rows are shown in a grid where dialogs add or replace them and a
 * button removes them. Submit turns each row's string value back into its recorded type,
 * serializes the result and sends it through the model service. The markup is built by hand in
 * BuildRenderTree and its helper fragments. Checkboxes and the department select write straight
 * into Model, while specification edits live only in _additionalInfos until Submit.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using PELSATRA;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using ILogger = NLog.ILogger;

namespace PELSATRA.Nucleus.Client.UI.Modules
{
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class
        EditDynamicRequestTask<TModel, TInput, TViewModel> : ComponentBase
        where TModel : WorkOrderType
        where TInput : WorkOrderTypeInput
        where TViewModel : WorkOrderTypeViewModel
    {
        private readonly ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Working copy of the specifications. It is filled from Model.AdditionalData once, and the
        /// grid, the dialogs and Submit all read or change this same list.
        /// </summary>
        private List<AdditionalInfo> _additionalInfos = new List<AdditionalInfo>();
        /// <summary>
        /// Row count right after parsing. IsDisabled compares against it, so adding or removing a
        /// row counts as a change even when the form reports invalid.
        /// </summary>
        private int _beginingCount;
        /// <summary>
        /// Set by the component reference capture in BuildRenderTree after the first render. The
        /// FieldChanged callback relies on it being assigned by the time a field can change.
        /// </summary>
        private MudForm _form = null!;
        private bool _isValid;

        /// <summary>
        /// Holds the tenants offered in the department select. It stays empty if the tenant call
        /// fails, and then the select offers only "None".
        /// </summary>
        private IEnumerable<TenantViewModel> _tenants = Enumerable.Empty<TenantViewModel>();

        [Parameter] public TViewModel Model { get; set; } = null!;

        [Parameter] public EventCallback RefreshModel { get; set; }

        [Inject] private IAuthorizationService AuthorizationService { get; set; } = null!;

        [Inject] private IDialogService DialogService { get; set; } = null!;

        /// <summary>
        /// Save is disabled only when the form is invalid and the row count is unchanged. Example:
        /// parsing gives 3 rows, the form is invalid and 3 rows remain, so Save is disabled. After
        /// adding one row there are 4, and Save is enabled even though the form is still invalid.
        /// </summary>
        private bool IsDisabled => !_isValid && _beginingCount == _additionalInfos.Count;

        /// <summary>
        /// Turns on the department select and the four role and time checkboxes, which exist only
        /// on WorkRequestTypeViewModel.
        /// </summary>
        private bool IsWorkRequestType => Model is WorkRequestTypeViewModel;

        [Inject] private IMapper Mapper { get; set; } = null!;

        [Inject] private IModelService<TModel> ModelService { get; set; } = null!;

        [Inject] private NavigationManager NavigationManager { get; set; } = null!;

        [Inject] private ISnackbar Snackbar { get; set; } = null!;

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // A failed call, a null result or a null payload leaves _tenants empty, with no error
            // shown.
            var retrieveTenants = await AuthorizationService.GetTenants();

            if (retrieveTenants != null && retrieveTenants.Succeeded && retrieveTenants.Result != null)
            {
                _tenants = retrieveTenants.Result;
                // The hierarchy is passed through Flatten with Children as the selector. Only
                // tenants that have child tenants are kept as department choices.
                _tenants = _tenants.Flatten(t => t.Children).Where(t => t.Children.Any());
                // Tenants arrive asynchronously after the first render, so a re-render is
                // requested to fill the select.
                await InvokeAsync(StateHasChanged);
                _logger.Debug($"Retrieved {_tenants.Count()} tenants");
            }
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Parsing happens only while the working list is empty. Without this guard, later
            // parameter sets would overwrite rows the user has added or edited.
            if (Model.AdditionalData != null && _additionalInfos.Count() == 0)
            {
                var deserialized =
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(Model.AdditionalData);

                if (deserialized != null)
                {
                    // Json.NET leaves JSON arrays as JArray inside Dictionary<string, object>.
                    // They are turned into List<string> here so that drop-down specifications can
                    // be recognized by type below.
                    foreach (var info in deserialized.Where(d => d.Value is Newtonsoft.Json.Linq.JArray))
                    {
                        if (info.Value is Newtonsoft.Json.Linq.JArray array)
                            deserialized[info.Key] =
                                array.ToObject<List<string>>() ?? new List<string>();
                    }

                    foreach (var data in deserialized)
                    {
                        // Each row keeps its value as text together with the runtime type Json.NET
                        // produced. For example, {"Count":5} gives Value "5" with type Int64. A
                        // JSON null gives an empty Value typed as string.
                        AdditionalInfo item = new()
                        {
                            Name = data.Key,
                            Value = data.Value?.ToString() ?? string.Empty,
                            ValueType = data.Value?.GetType() ?? typeof(string)
                        };

                        // Drop-down rows keep the list and also show it joined by commas. For
                        // example, ["Red","Blue"] gives Value "Red,Blue" with type List<string>.
                        if (data.Value is List<string> dropDownValues)
                        {
                            item.DropDownValues = dropDownValues;
                            item.Value = string.Join(",", item.DropDownValues);
                        }

                        _additionalInfos.Add(item);
                    }
                }

                // Recorded only when parsing ran, so it marks the row count the user started from.
                _beginingCount = _additionalInfos.Count;
            }
        }

        private async ValueTask AddAdditionalInfo(bool request = true)
        {
            // The first await opens the dialog and the second waits for it to close. A cancel, or
            // data that is not an AdditionalInfo, leaves the list unchanged.
            var dialogResult =
                await (await DialogService.ShowAsync<AdditionalInfoDialog>()).Result;

            if (dialogResult != null && !dialogResult.Canceled && dialogResult.Data != null)
            {
                if (dialogResult.Data is AdditionalInfo info)
                {
                    _additionalInfos.Add(info);
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        private void Cancel()
        {
            // Client-side navigation back to the type list, without a full page reload. Changes
            // that were not submitted are discarded.
            NavigationManager.NavigateTo("/workrequests/types", false);
        }

        private async ValueTask EditAdditionalInfo(AdditionalInfo info)
        {
            // The row is found by reference before the dialog opens. If it has already been
            // removed, nothing happens.
            var index = _additionalInfos.IndexOf(info);
            if (index < 0)
                return;
            // The current row is passed to the dialog as its "Model" parameter so that the dialog
            // can show the existing values.
            DialogParameters dialogParameters = new() { { "Model", info } };

            var dialog = await DialogService.ShowAsync<AdditionalInfoDialog>("Edit",
                dialogParameters);

            var dialogResult = await dialog.Result;
            if (dialogResult != null && !dialogResult.Canceled && dialogResult.Data != null)
            {
                if (dialogResult.Data is AdditionalInfo editedInfo)
                {
                    // The returned object replaces the row in the same position, which keeps the
                    // grid order.
                    _additionalInfos[index] = editedInfo;
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>
        /// Supplies the fallback used when a string cannot be converted. A value type gets its
        /// zeroed default, so Int64 gives 0 and Boolean gives false. Any reference type, including
        /// string, gives null.
        /// </summary>
        private object? GetDefaultValue(Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);

            return null;
        }

        /// <summary>
        /// Label shown in the type column. Lists read as "Drop-down" and every other type shows its
        /// CLR name, such as "Int64" or "String".
        /// </summary>
        private string GetTypeName(Type type)
        {
            if (type == typeof(List<string>))
            {
                return "Drop-down";
            }

            return type.Name;
        }

        private async void Submit()
        {
            // AutoMapper copies the edited Model, including changes from the checkboxes and the
            // select, into the input type. AdditionalData is then overwritten from the rows below.
            var input = Mapper.Map<TInput>(Model);
            var additionalData = new ExpandoObject();

            // ExpandoObject.TryAdd keeps the first row for any name. A later row with the same
            // name is dropped without notice.
            foreach (var info in _additionalInfos)
            {
                try
                {
                    if (info.ValueType == typeof(List<string>))
                    {
                        // The drop-down entries are copied into a new list, so the serialized
                        // object does not share the row's list.
                        var list = new List<string>();

                        foreach (var dropDownValue in info.DropDownValues)
                        {
                            list.Add(dropDownValue);
                        }

                        additionalData.TryAdd(info.Name, list);
                        continue;
                    }

                    // The text is parsed with the TypeDescriptor converter for the recorded type.
                    // Example: Int64 with "42" gives 42L.
                    var value = TypeDescriptor.GetConverter(info.ValueType).ConvertFromString(info.Value);
                    additionalData.TryAdd(info.Name, value);
                }
                catch (Exception)
                {
                    // Any conversion failure stores the type's default instead of failing the
                    // save. Example: Int64 with "abc" stores 0.
                    additionalData.TryAdd(info.Name, GetDefaultValue(info.ValueType));
                }
            }

            // Converted values are serialized as JSON values rather than text, so 42L is written
            // as 42 and not as "42".
            var serialized = JsonConvert.SerializeObject(additionalData);
            _logger.Debug("Additional Data: " + serialized);
            input.AdditionalData = serialized;

            var response = await ModelService.Update<TInput, TViewModel>(new ModelRequest<TInput>
            {
                Value = input
            });

            // Only a successful response with a result triggers RefreshModel, which lets the
            // parent reload Model. The snackbar names the type in humanized form, for example
            // "Work request type Updated."
            if (response != null && response.Succeeded && response.Result != null)
            {
                await RefreshModel.InvokeAsync();
                Snackbar.Add(typeof(TModel).Name.Humanize() + " Updated.", Severity.Success);
            }
            else Snackbar.Add("Failed to update " + typeof(TModel).Name.Humanize() + ".", Severity.Error);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position so that Blazor can match frames
            // between renders. New frames need numbers that are not already used at the same
            // level.
            builder.OpenComponent<MudForm>(0);
            builder.AddAttribute(1, "Model", Model);
            // Each field change revalidates the whole form through the captured reference.
            builder.AddAttribute(2, "FieldChanged",
                EventCallback.Factory.Create<FormFieldChangedEventArgs>(this, _ => _form.Validate()));
            builder.AddAttribute(3, "IsValid", _isValid);
            // Two-way binding: MudForm reports its validity here, which in turn drives IsDisabled
            // on the Save button.
            builder.AddAttribute(4, "IsValidChanged",
                EventCallback.Factory.Create<bool>(this, value => _isValid = value));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudCard>(0);
                form.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardContent>(0);
                    card.AddAttribute(1, "ChildContent", (RenderFragment)BuildContent);
                    card.CloseComponent();

                    card.OpenComponent<MudCardActions>(2);
                    card.AddAttribute(3, "ChildContent", (RenderFragment)BuildActions);
                    card.CloseComponent();
                }));
                form.CloseComponent();
            }));
            // Captures the MudForm instance into _form. It must stay inside the MudForm component
            // frame.
            builder.AddComponentReferenceCapture(6, reference => _form = (MudForm)reference);
            builder.CloseComponent();
        }

        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildGridItems);
            builder.CloseComponent();
        }

        private void BuildGridItems(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            // Work request types show the department select beside the name, so the name takes
            // half the row. Other types give the name the full width.
            builder.AddAttribute(1, "xs", IsWorkRequestType ? 6 : 12);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddAttribute(1, "Value", Model.Name);
                item.AddAttribute(2, "Label", "Type Name");
                item.AddAttribute(3, "ReadOnly", true);
                item.AddAttribute(4, "Variant", Variant.Outlined);
                item.AddAttribute(5, "Margin", Margin.Dense);
                item.CloseComponent();
            }));
            builder.CloseComponent();

            if (IsWorkRequestType)
            {
                // This conditional block uses its own sequence numbers, 3 to 5, so that frames
                // stay stable whether or not the block renders.
                builder.OpenComponent<MudItem>(3);
                builder.AddAttribute(4, "xs", 6);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildDepartmentSelect);
                builder.CloseComponent();
            }

            // Each OptionItem returns a separate fragment with its own sequence numbering, so they
            // can be added as content under consecutive numbers.
            builder.AddContent(6, OptionItem("Specifications Required",
                Model.IsRequired,
                value => Model.IsRequired = value,
                "When unchecked, there are no extra specifications required. (Default)",
                "When checked, extra specifications are required."));

            // The pattern variable gives typed access to the work-request-only flags. The setter
            // lambdas write to this same object, which is Model.
            if (Model is WorkRequestTypeViewModel requestModel)
            {
                builder.AddContent(7, OptionItem("Needs 'Task Creator' role to create tasks.",
                    requestModel.NeedsTaskCreatorPermissions,
                    value => requestModel.NeedsTaskCreatorPermissions = value,
                    "When unchecked, any employee can create tasks. (Default)",
                    "When checked, only employees with the 'Task Creator' role can create tasks."));

                builder.AddContent(8, OptionItem("Needs 'Task Modifier' role to modify tasks.",
                    requestModel.NeedsTaskModifierPermission,
                    value => requestModel.NeedsTaskModifierPermission = value,
                    "When unchecked, only Project Engineer, Manager, and Assignee can modify tasks. (Default)",
                    "When checked, only employees with the 'Task Modifier' role can modify tasks."));

                builder.AddContent(9, OptionItem("Needs 'Request Modifier' role to modify work requests.",
                    requestModel.NeedsRequestModifierPermission,
                    value => requestModel.NeedsRequestModifierPermission = value,
                    "When unchecked, only Project Engineer, Manager, and Owner can modify work requests. (Default)",
                    "When checked, only employees with the 'Request Modifier' role can modify work requests."));

                builder.AddContent(10, OptionItem("Require Time inputs.",
                    requestModel.RequiresTime,
                    value => requestModel.RequiresTime = value,
                    "When unchecked, date fields only show date input. (Default)",
                    "When checked, date fields include time input."));
            }

            builder.OpenComponent<MudItem>(11);
            builder.AddAttribute(12, "xs", 12);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildSpecificationsGrid);
            builder.CloseComponent();
        }

        private void BuildDepartmentSelect(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelect<string>>(0);
            builder.AddAttribute(1, "Label", "Department");
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Margin", Margin.Dense);
            builder.AddAttribute(4, "Dense", true);
            // Model.Department is bound two-way: Value shows it and ValueChanged writes the chosen
            // DataKey back.
            builder.AddAttribute(5, "Value", Model.Department);
            builder.AddAttribute(6, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Model.Department = value));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
            {
                options.OpenComponent<MudSelectItem<string>>(0);
                // An empty string stands for no department and is shown as "None".
                options.AddAttribute(1, "Value", "");
                options.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "None")));
                options.CloseComponent();

                foreach (var tenant in _tenants)
                {
                    // Every tenant option reuses sequence 3 inside the loop, which is the usual
                    // pattern for repeated frames.
                    options.OpenComponent<MudSelectItem<string>>(3);
                    options.AddAttribute(4, "Value", tenant.DataKey);
                    options.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, tenant.Name)));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private RenderFragment OptionItem(string label, bool value, Action<bool> setValue,
            string uncheckedHint, string checkedHint) => builder =>
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 3);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTooltip>(0);
                item.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudCheckBox<bool>>(0);
                    content.AddAttribute(1, "Label", label);
                    content.AddAttribute(2, "Dense", true);
                    content.AddAttribute(3, "Value", value);
                    content.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
                    content.CloseComponent();
                }));
                item.AddAttribute(2, "TooltipContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudStack>(0);
                    tooltip.AddAttribute(1, "Spacing", 0);
                    tooltip.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
                    {
                        // The tooltip always lists both hints, the unchecked one first and the
                        // checked one second, whatever the current state.
                        foreach (var hint in new[] { uncheckedHint, checkedHint })
                        {
                            stack.OpenComponent<MudText>(0);
                            stack.AddAttribute(1, "Typo", Typo.caption);
                            stack.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, hint)));
                            stack.CloseComponent();
                        }
                    }));
                    tooltip.CloseComponent();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        };

        private void BuildSpecificationsGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDataGrid<AdditionalInfo>>(0);
            // The grid reads the live list, so rows added, replaced or removed show after the next
            // render.
            builder.AddAttribute(1, "Items", (IEnumerable<AdditionalInfo>)_additionalInfos);
            builder.AddAttribute(2, "Class", "mt-2");
            builder.AddAttribute(3, "Dense", true);
            builder.AddAttribute(4, "Elevation", 0);
            // Clicking any row opens the edit dialog for that row.
            builder.AddAttribute(5, "RowClick",
                EventCallback.Factory.Create<DataGridRowClickEventArgs<AdditionalInfo>>(this,
                    async args => await EditAdditionalInfo(args.Item)));
            builder.AddAttribute(6, "ToolBarContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<MudText>(0);
                toolbar.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Specifications")));
                toolbar.CloseComponent();
            }));
            builder.AddAttribute(7, "Columns", (RenderFragment)BuildSpecificationColumns);
            builder.AddAttribute(8, "PagerContent", (RenderFragment)BuildSpecificationPager);
            builder.CloseComponent();
        }

        private void BuildSpecificationColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateColumn<AdditionalInfo>>(0);
            builder.AddAttribute(1, "CellTemplate", (RenderFragment<CellContext<AdditionalInfo>>)(context => cell =>
            {
                cell.OpenComponent<MudIconButton>(0);
                cell.AddAttribute(1, "Title", "Delete");
                cell.AddAttribute(2, "Icon", Icons.Material.Filled.Delete);
                cell.AddAttribute(3, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _additionalInfos.Remove(context.Item)));
                cell.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<AdditionalInfo, string>>(2);
            builder.AddAttribute(3, "Property", (Expression<Func<AdditionalInfo, string>>)(p => p.Name));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<AdditionalInfo, string>>(4);
            builder.AddAttribute(5, "Property", (Expression<Func<AdditionalInfo, string>>)(p => p.Value));
            // "Default Value" goes through Humanize and Titleize, which gives the column title
            // "Default Value".
            builder.AddAttribute(6, "Title", "Default Value".Humanize().Titleize());
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<AdditionalInfo, string>>(7);
            // The type column shows a computed label through GetTypeName instead of a stored
            // property.
            builder.AddAttribute(8, "Property", (Expression<Func<AdditionalInfo, string>>)(p => GetTypeName(p.ValueType)));
            // "ValueType" becomes "Value type" after Humanize and then "Value Type" after
            // Titleize.
            builder.AddAttribute(9, "Title", "ValueType".Humanize().Titleize());
            builder.CloseComponent();
        }

        private void BuildSpecificationPager(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddAttribute(1, "Row", true);
            builder.AddAttribute(2, "Justify", (Justify?)Justify.FlexEnd);
            builder.AddAttribute(3, "Spacing", 0);
            builder.AddAttribute(4, "Style", "background-color: " + Colors.Gray.Lighten3);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIconButton>(0);
                stack.AddAttribute(1, "Title", "Add new specification");
                stack.AddAttribute(2, "Icon", Icons.Material.Filled.Add);
                stack.AddAttribute(3, "Variant", Variant.Filled);
                stack.AddAttribute(4, "Color", Color.Tertiary);
                stack.AddAttribute(5, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, async () => await AddAdditionalInfo(true)));
                stack.AddAttribute(6, "Class", "rounded-0");
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "DropShadow", false);
            builder.AddAttribute(2, "Class", "mx-1");
            builder.AddAttribute(3, "FullWidth", true);
            builder.AddAttribute(4, "Variant", Variant.Filled);
            // Close runs Cancel, which navigates away without saving.
            builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Close")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(7);
            builder.AddAttribute(8, "DropShadow", false);
            builder.AddAttribute(9, "Class", "mx-1");
            builder.AddAttribute(10, "FullWidth", true);
            builder.AddAttribute(11, "Variant", Variant.Filled);
            builder.AddAttribute(12, "Color", Color.Primary);
            // Re-evaluated on every render, so it follows both the form's validity and the row
            // count.
            builder.AddAttribute(13, "Disabled", IsDisabled);
            builder.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Save Updates")));
            builder.CloseComponent();
        }
    }
}
