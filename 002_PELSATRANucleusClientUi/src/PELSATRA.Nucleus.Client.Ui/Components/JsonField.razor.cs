/*
 * Edits a flat JSON object in a Blazor component. JsonView supplies the keys and default values,
 * and arrays become option lists. Json holds the current values. Each parameter set rebuilds the
 * view and field dictionaries when their content has changed and fills fields that are missing.
 * Edits go through OnValueChanged, which reserializes all fields, notifies the parent through
 * JsonChanged and then recomputes validity.
 */
using System;
using System.Linq;
using NLog;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PELSATRA.Nucleus.Client.UI.Components;
[Authorize]
public partial class JsonField : ComponentBase
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    [Parameter]
    public bool CanEdit { get; set; } = true;
    [Parameter]
    public bool IsRequired { get; set; }
    [Parameter]
    public bool IsValid { get; set; }
    [Parameter]
    public EventCallback<bool> IsValidChanged { get; set; }
    [Parameter]
    public string? Json { get; set; }
    [Parameter]
    public EventCallback<string?> JsonChanged { get; set; }
    [Parameter]
    public string? JsonView { get; set; }

    /// <summary>
    /// Current values by key; _views below holds the defaults or option lists parsed from JsonView.
    /// </summary>
    private Dictionary<string, object?> _fields = [];
    private Dictionary<string, object?> _views = [];
    protected override void OnInitialized()
    {
        _ = base.OnInitializedAsync();
    }
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        this.SetupArea();
        this.CalculateIsValid();
    }
    private void CalculateIsValid()
    {
        var newIsValid = true;
        if (IsRequired)
        {
            // An empty _fields counts as valid, and any null value makes a required field set
            // invalid.
            newIsValid = _fields.All(field => field.Value is not null);
        }
        // The callback fires only when the flag flips, so repeated parameter sets with the same
        // data raise nothing.
        if (IsValid != newIsValid)
        {
            IsValid = newIsValid;
            InvokeAsync(() => IsValidChanged.InvokeAsync(IsValid));
        }
    }
    /// <summary>
    /// Prefers the edited value; if the key is in neither dictionary, the indexer throws.
    /// </summary>
    private decimal GetDecimalValue(string key) => Convert.ToDecimal(_fields.ContainsKey(key) ? _fields[key] : _views[key]);
    private object? GetDefaultValue(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
    private T? GetValue<T>(string key)
    {
        var value = _fields.ContainsKey(key) ? _fields[key] : _views.ContainsKey(key) ? _views[key] : null;
        // A type mismatch yields default, e.g. a whole number that Json.NET parsed as long, read
        // as int, gives 0.
        return value is T val ? (T?)val : default;
    }
    private void OnValueChanged(string key, object? value)
    {
        _logger.Error($"ValueChange for Key: {key}");
        if (string.IsNullOrEmpty(key)) return;
        _logger.Debug($"NewValue : {value}");
        if (!_fields.ContainsKey(key))
        {
            if (value is null)
            {
                // A cleared new key takes the zero value of the view's type, e.g. view default 5
                // gives 0L, while reference types stay null.
                value = _views.ContainsKey(key) ? GetDefaultValue(_views[key]?.GetType() ?? typeof(object)) : null;
            }
            _fields.Add(key, value);
        }
        else
        {
            _fields[key] = value ?? GetDefaultValue(_fields[key]?.GetType() ?? typeof(object));
        }
        Json = JsonConvert.SerializeObject(_fields);
        _logger.Debug($"Json after change: {Json}");
        InvokeAsync(() => JsonChanged.InvokeAsync(Json));
        CalculateIsValid();
        InvokeAsync(StateHasChanged);
    }
    private void SetupArea()
    {
        _logger.Trace($"JsonView: {JsonView}");
        var newViews = JsonConvert.DeserializeObject<Dictionary<string, object?>?>(JsonView ?? "") ?? new();

        // Only new keys trigger a rebuild; a JsonView that merely drops keys keeps the old _views.
        var viewsMatch = newViews.Keys.All(k => _views.Keys.Contains(k));
        if (!viewsMatch)
        {
            _views = newViews;
            if (_views.Any(v => v.Value is JArray))
            {
                var jarrays = _views.Where(v => v.Value is JArray).Select(v => v.Key);
                foreach (var jarray in jarrays)
                {
                    // Array views become string option lists, and the first entry serves as the
                    // field default below.
                    var valueArray = (_views[jarray] as JArray)?.ToObject<List<string>>() ?? [];
                    _views[jarray] = valueArray;
                }
            }
        }
        _logger.Trace($"Json: {Json}");
        var newFields = JsonConvert.DeserializeObject<Dictionary<string, object?>>(Json ?? "") ?? [];
        // Values are compared by their serialized form. The count clause forces a rebuild when
        // fields are empty but views exist, so defaults get filled.
        var fieldsMatch = newFields.All(f => _fields.TryGetValue(f.Key, out var current) && JsonConvert.SerializeObject(current) == JsonConvert.SerializeObject(f.Value)) && (_fields.Count > 0 || _views.Count == 0);
        if (!fieldsMatch)
        {
            _fields = newFields;
            if (_fields.Keys != _views.Keys)
            {
                foreach (var viewKey in _views.Keys)
                {
                    if (!_fields.ContainsKey(viewKey))
                    {
                        if (_views[viewKey] is List<string> vList)
                            _fields[viewKey] = vList.FirstOrDefault() ?? "";
                        else
                            _fields[viewKey] = _views[viewKey];
                    }
                }
                // The filled-in defaults go back to the parent, so its bound Json matches what is
                // shown.
                Json = JsonConvert.SerializeObject(_fields);
                InvokeAsync(() => JsonChanged.InvokeAsync(Json));
            }
        }
    }
}
