/*
 * Blazor page for creating a task type under the request type given in the query string. The user
 * builds a list of extra fields through a dialog, adding or editing entries in place. Submit turns
 * that list into one JSON object mapping each field name to a typed value and stores it on the
 * input. It then sends a create request and either returns to the request type page or shows an
 * error. Cancel goes back to the same page without saving.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Newtonsoft.Json;
using PELSATRA;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System.ComponentModel;
using Microsoft.AspNetCore.Components.Web;
using PELSATRA.Nucleus.Client.UI.Models;
using Humanizer;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes;

[Route("/workrequests/tasks/types/new")]
[Authorize]
public partial class NewTaskType : ComponentBase
{
    private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Entries from the dialog, kept in the order added. Only Submit reads them.
    /// </summary>
    private List<AdditionalInfo> _additionalInfo = new();
    private WorkTaskTypeInput _input = new();
    private bool _isValid;

    /// <summary>
    /// Read from the query string. It is used both as the owning type id on submit and as the
    /// navigation target.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery]
    public int RequestTypeId { get; set; }

    [Inject] private IDialogService DialogService { get; set; }

    [Inject] private IModelService<WorkTaskType> ModelService { get; set; }

    [Inject] private NavigationManager NavigationManager { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; }

    private async ValueTask AddAdditionalInfo()
    {
        // No parameters are passed, so the dialog starts with a new entry. Cancelled results and
        // data that is not an AdditionalInfo are ignored.
        var dialog = await DialogService.ShowAsync<AdditionalInfoDialog>();
        var result = await dialog.Result;
        if (!result.Canceled && result.Data != null)
        {
            if (result.Data is AdditionalInfo info)
            {
                _additionalInfo.Add(info);
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    private void Cancel()
    {
        NavigationManager.NavigateTo(Routes.WorkRequestType(RequestTypeId));
    }

    private async ValueTask EditAdditionalInfo(AdditionalInfo info)
    {
        // The position is taken before the dialog opens so the replacement keeps the entry's place
        // in the list.
        var index = _additionalInfo.IndexOf(info);

        var parameters = new DialogParameters
        {
            { "Model", info }
        };

        var dialog = await DialogService.ShowAsync<AdditionalInfoDialog>("Edit", parameters);
        var result = await dialog.Result;
        if (!result.Canceled && result.Data != null)
        {
            if (result.Data is AdditionalInfo replacement)
            {
                _additionalInfo[index] = replacement;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Fallback for failed conversions: value types get a zero-initialized instance (Int32 gives 0,
    /// Boolean gives false), and reference types get null.
    /// </summary>
    private object GetDefaultValue(Type type)
    {
        if (type.IsValueType)
        {
            return Activator.CreateInstance(type);
        }
        return null;
    }

    /// <summary>
    /// List&lt;string&gt; is shown as "Drop-down", and other types by their CLR name, such as
    /// "Int32".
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
        if (_additionalInfo.Count > 0)
        {
            dynamic expando = new System.Dynamic.ExpandoObject();

            // Viewing the expando as a dictionary lets user-supplied names become keys, which
            // serialize as JSON object properties.
            IDictionary<string, object> properties = expando;

            foreach (var item in _additionalInfo)
            {
                try
                {
                    if (item.ValueType == typeof(List<string>))
                    {
                        var list = new List<string>();

                        foreach (var dropDownValue in item.DropDownValues)
                        {
                            list.Add(dropDownValue);
                        }

                        // TryAdd keeps the first entry when two share a name; later duplicates are
                        // dropped.
                        properties.TryAdd(item.Name, list);

                        continue;
                    }

                    // Parses the text into the declared type, so "42" with Int32 becomes 42. A
                    // parse failure falls through to the catch.
                    var value = TypeDescriptor.GetConverter(item.ValueType).ConvertFromString(item.Value);

                    properties.TryAdd(item.Name, value);
                }
                catch (Exception)
                {
                    properties.TryAdd(item.Name, GetDefaultValue(item.ValueType));
                }
            }

            string json = JsonConvert.SerializeObject(expando);

            _logger.Debug($"Additional Data: {json}");

            ((WorkOrderTypeInput)_input).AdditionalData = json;
        }

        // Set on every submit, even when there is no additional data.
        _input.WorkRequestTypeId = RequestTypeId;

        var result = await ModelService.Create<WorkTaskTypeInput, WorkRequestTypeViewModel>(new ModelRequest<WorkTaskTypeInput>
        {
            Value = _input
        });

        // Success needs a non-null response, Succeeded and a non-null Result. Anything else leaves
        // the user on the page with an error.
        if (result is not null && result.Succeeded && result.Result is not null)
        {
            NavigationManager.NavigateTo(Routes.WorkRequestType(RequestTypeId));

            Snackbar.Add("Task Type Created.", Severity.Success);
        }
        else
        {
            Snackbar.Add("Failed to create Task Type.", Severity.Error);
        }
    }
}
