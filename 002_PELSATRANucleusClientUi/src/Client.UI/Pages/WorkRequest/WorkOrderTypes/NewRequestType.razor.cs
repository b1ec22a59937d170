/*
 * A Blazor page for creating a new work request type. When it starts, it builds a list of default
 * statuses from the constants in WorkOrderStatus. The user adds and edits extra fields through
 * AdditionalInfoDialog, and those fields collect in _additionalInfo. Submit turns that list into
 * JSON stored on _input, creates the type through ModelService, and then creates each default
 * status against the returned id. After that it opens the new type's page.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System.ComponentModel;
using System.Dynamic;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes;

[Authorize]
[Route("/workrequests/types/new")]
public partial class NewRequestType : ComponentBase
{
    #region Variables

    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private bool _isValid;
    private List<AdditionalInfo> _additionalInfo = new();
    private IEnumerable<WorkRequestTypeStatusInput> _defaultStatuses = Enumerable.Empty<WorkRequestTypeStatusInput>();
    private WorkRequestTypeInput _input = new();

    #endregion Variables

    #region Injected Objects

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IModelService<PELSATRA.Nucleus.Data.Models.WorkRequestType> ModelService { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IModelService<WorkRequestTypeStatus> StatusTypeService { get; set; } = default!;

    #endregion Injected Objects

    #region Component Events

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Takes only public fields whose names contain "Id", and reads each one with
        // GetValue(null) as a static value.
        var tmp = typeof(WorkOrderStatus).GetFields().Where(f => f.Name.Contains("Id"));
        var statuses = new List<WorkRequestTypeStatusInput>();
        foreach (var f in tmp)
        {
            // Every "Id" is removed from the field name and the rest is humanized, so a field
            // "OnHoldId" becomes the name "On hold". Its constant is converted to an int StatusId.
            statuses.Add(new WorkRequestTypeStatusInput { StatusId = Convert.ToInt32(f.GetValue(null)), Name = f.Name.Replace("Id", "").Humanize() });
        }
        _defaultStatuses = statuses;
        _logger.Debug($"Found {tmp.Count()} default statuses.");
    }

    #endregion Component Events

    #region Methods

    private async ValueTask AddAdditionalInfo()
    {
        // The first await opens the dialog and the second waits until it closes. The entry is
        // added only if the dialog was not canceled and it returned an AdditionalInfo.
        var result = await (await DialogService.ShowAsync<AdditionalInfoDialog>()).Result;

        if (!result.Canceled)
        {
            if (result.Data is not null)
            {
                if (result.Data is AdditionalInfo info)
                {
                    _additionalInfo.Add(info);
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
    }

    private void Cancel() => NavigationManager.NavigateTo("/workrequests/types");

    private async ValueTask EditAdditionalInfo(AdditionalInfo info)
    {
        // The position is found before the dialog opens, so the edited result replaces the
        // original entry in the same slot.
        var index = _additionalInfo.IndexOf(info);
        var parameters = new DialogParameters()
        {
            { "Model", info }
        };

        var result = await (await DialogService.ShowAsync<AdditionalInfoDialog>("Edit", parameters)).Result;

        if (!result.Canceled)
        {
            if (result.Data is not null)
            {
                if (result.Data is AdditionalInfo info2)
                {
                    _additionalInfo[index] = info2;
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
    }

    /// <summary>
    /// Gives a value type its zero-initialized value, such as 0 for int or false for bool, and
    /// gives a reference type null. Submit uses it when a value cannot be converted.
    /// </summary>
    private object? GetDefaultValue(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    /// <summary>
    /// Shows List&lt;string&gt; fields as "Drop-down" and all other fields by their CLR name, such
    /// as "Int32".
    /// </summary>
    private string? GetTypeName(Type type)
    {
        if (type == typeof(List<string>))
        {
            return "Drop-down";
        }
        else
        {
            return type.Name;
        }
    }

    private async void Submit()
    {
        if (_additionalInfo.Count > 0)
        {
            // Keys are the field names. TryAdd keeps the first value when two fields share a name.
            var eo = new ExpandoObject();
            // Convert from string to type
            foreach (var info in _additionalInfo)
            {
                try
                {
                    // Drop-down fields store a copy of their options rather than a single parsed
                    // value.
                    if (info.ValueType == typeof(List<string>))
                    {
                        var tmp = new List<string>();
                        foreach (var v in info.DropDownValues)
                        {
                            tmp.Add(v);
                        }
                        eo.TryAdd(info.Name, tmp);
                    }
                    else
                    {
                        // The type's TypeConverter parses the stored string, so "42" with Int32
                        // gives 42. If parsing throws, the catch below stores the default value
                        // instead.
                        var tmp = TypeDescriptor.GetConverter(info.ValueType).ConvertFromString(info.Value!);
                        eo.TryAdd(info.Name, tmp);
                    }
                }
                catch (Exception)
                {
                    eo.TryAdd(info.Name, GetDefaultValue(info.ValueType));
                }
            }
            // Produces a flat JSON object, for example {"Count":42,"Colour":["Red","Blue"]}.
            var json = JsonConvert.SerializeObject(eo);
            _logger.Debug("Additional Data: " + json);
            _input.AdditionalData = json;
        }
        // When no additional fields exist, AdditionalData is left as it already was on _input.
        var response = await ModelService.Create<WorkRequestTypeInput, WorkRequestTypeViewModel>(new ModelRequest<WorkRequestTypeInput> { Value = _input });
        if ((response?.Succeeded ?? false) && response.Result is not null)
        {
            // Add default statuses
            foreach (var status in _defaultStatuses)
            {
                // Each default status object is given the new type's id, and the statuses are
                // created one at a time in order. The responses are not checked.
                status.WorkRequestTypeId = response.Result.Id;
                await StatusTypeService.Create<WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel>(new ModelRequest<WorkRequestTypeStatusInput> { Value = status });
            }
            // Navagate to the type's view page
            NavigationManager.NavigateTo(Routes.WorkRequestType(response.Result.Id));
            // Message to user
            Snackbar.Add("Work Request Type Created.", Severity.Success);
        }
        else
        {
            // Shown when the response is null, reports failure, or has no Result. Nothing is
            // created and the page does not navigate.
            Snackbar.Add("Failed to create Work Request Type.", Severity.Error);
        }
    }

    #endregion Methods
}
