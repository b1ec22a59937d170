/*
 * Keeps a list of requests that the parent binds two ways: added requests come back from a modal
 * dialog, removed ones are taken out in place, and each change mutates the shared Requests list
 * before passing it to RequestsChanged. When the request type's name changes, the draft request,
 * file links and default extra fields are rebuilt from that type's JSON AdditionalData.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using Newtonsoft.Json;
using NLog;

namespace PELSATRA.Nucleus.Client.UI.Components;

[Authorize]
public partial class BatchArea : ComponentBase
{
    private ILogger _logger = LogManager.GetCurrentClassLogger();

    private Dictionary<string, object> _additionalData = new ();
    private Request _newRequest = new();
    private bool _hasAdditionalData;
    private string? _currentRequestName;

    [Parameter]
    public Func<Request, bool> CanAddRequest { get; set; } = _ => true;
    [Parameter]
    public List<Request> Requests { get; set; } = new();
    [Parameter]
    public EventCallback<List<Request>> RequestsChanged { get; set; }
    [Parameter]
    public WorkRequestTypeViewModel RequestType { get; set; }
    [Inject]
    private IDialogService DialogService { get; set; }
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Names are compared rather than objects, so a new RequestType instance with the same name
        // keeps the current draft; while both names are null, nothing is reset.
        if (_currentRequestName != RequestType?.Name)
        {
            _logger.Trace($"RequestType changed");
            _currentRequestName = RequestType?.Name;
            _newRequest = new Request();
            _fileLinks.Clear();
            // A missing AdditionalData falls back to an empty JSON object, and a JSON null result
            // to an empty dictionary, so the field loop below always has a dictionary to read.
            _additionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(RequestType?.AdditionalData ?? "{}") ?? new();
            _hasAdditionalData = _additionalData.Count > 0;
            // Add the keys from the additional data only once
            foreach (var key in _additionalData.Keys)
            {
                if (!_newRequest.Fields.ContainsKey(key))
                {
                    _newRequest.Fields.Add(key, _additionalData[key]);
                }
            }
        }
    }

    private async void AddRequest()
    {
        var parameters = new DialogParameters { { nameof(RequestType), RequestType } };
        var options = new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true };
        var dialog = DialogService.Show<AddRequest>("Add Request", parameters, options);
        var result = await dialog.Result;
        // A cancelled dialog, or one closed with data that is not a Request, leaves the list and
        // the parent untouched.
        if (result.Data is Request request)
        {
            Requests.Add(request);
            await RequestsChanged.InvokeAsync(Requests);
        }
    }

    private void RemoveRequest(Request request)
    {
        Requests.Remove(request);
        RequestsChanged.InvokeAsync(Requests);
    }
}
