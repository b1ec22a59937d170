/*
 * Backs a MudBlazor grid of view models. It picks the columns, filters rows by a global search
 * text, exports the visible rows to Excel and adds extra columns read from a JSON field.
 * OnInitialized sets Fields once, and both the search filter and the export walk that same list.
 * OnParametersSet keeps _additionalData in step with ShowAdditionalData and the first model's
 * JSON, and removes stale columns from _dataGrid. AdditionalDataKeys and GetAdditionalData then
 * read that dictionary. Row clicks are logged and passed on to the RowClicked callback.
 */
using PELSATRA.Blazor.UI.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Action = System.Action;
using PELSATRA.Nucleus.Client.UI.Services;
using ClosedXML.Excel;
using Humanizer;
using static System.Collections.Specialized.BitVector32;
using NLog;
using Newtonsoft.Json;

namespace PELSATRA.Nucleus.Client.UI.Modules
{
    [Authorize]
    public partial class DataGrid<TViewModel> : BaseGeneric<TViewModel>, IMultiGeneric<TViewModel>
        where TViewModel : BaseViewModel, new()
    {
        /// <summary>
        /// The logger name carries the view model type, so messages from grids of different types
        /// can be told apart.
        /// </summary>
        readonly ILogger _logger = LogManager.GetLogger("DataGrid | " + typeof(TViewModel).Name);

        /// <summary>
        /// Field whose JSON string supplies the extra columns; it is null when no kept field's
        /// display name contains "Specifications" or when that field is not an IMultiGenericField.
        /// </summary>
        private IMultiGenericField<TViewModel>? _additionalDataField;
        /// <summary>
        /// Keys are the current extra column titles, taken from the first model's JSON; they are
        /// matched against rendered column titles when those columns are removed.
        /// </summary>
        private Dictionary<string, object?> _additionalData = new();

        [Parameter]
        public IEnumerable<TViewModel> Models { get; set; } = Enumerable.Empty<TViewModel>();

        [Parameter]
        public string NavigationUrl { get; set; } = string.Empty;

        [Parameter]
        public Func<TViewModel, string>? GetStatusName { get; set; }

        [Parameter]
        public bool IsLoading { get; set; }

        [Parameter]
        public bool ShowAdditionalData { get; set; } = false;
        [Parameter]
        public EventCallback<bool> ShowAdditionalDataChanged { get; set; }

        [Parameter]
        public Func<TViewModel, Task> OnArchive { get; set; }
        [Parameter]
        public Func<TViewModel, Task> OnDelete { get; set; }
        [Parameter]
        public Func<TViewModel, bool>? DisableMenu { get; set; }
        [Parameter]
        public EventCallback<TViewModel> RowClicked { get; set; }

        [Inject]
        private ExcelService ExcelService { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        private MudDataGrid<TViewModel> _dataGrid;

        /// <summary>
        /// Search text applied by GetViewableModels; null or empty means no filtering.
        /// </summary>
        private string? _globalSearch;

        public async ValueTask DownloadItems()
        {
            // For a type named OrderItemViewModel the name becomes "Order items", followed by an
            // underscore and the local time in the sortable "s" format.
            string fileName = $"{typeof(TViewModel).Name.Replace("ViewModel", "").Humanize().Pluralize()}_{DateTime.Now:s}";
            // Exports only the rows that pass the current global search, not the whole Models
            // list.
            IEnumerable<TViewModel> items = GetViewableModels();
            try
            {
                await ExcelService.DownloadExcel(fileName, Fields, items);
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so the caller sees
                // no failure.
                _logger.Error(ex.Message);
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            Fields = IGenericField<TViewModel>.Create((IGeneric<TViewModel>)this);
            // Only properties marked with DataGridViewAttribute become columns, in DisplayOrder
            // order.
            Fields = Fields.Where(fi => fi.Attributes.Any(a => a is DataGridViewAttribute))
                .OrderBy(fi => fi.DisplayOrder)
                .ToList();

            _additionalDataField = Fields.FirstOrDefault(f => f.DisplayName.Contains("Specifications")) as IMultiGenericField<TViewModel>;

            _logger.Debug($"Fields.Count = {Fields.Count()}");
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            if (!ShowAdditionalData)
            {
                if (_additionalData.Any())
                {
                    // Matching by title strips the dynamic columns from the grid before their keys
                    // are cleared.
                    _dataGrid?.RenderedColumns.RemoveAll(c => _additionalData.Keys.Contains(c.Title));
                    _additionalData.Clear();
                }
            }
            else if(_additionalDataField != null && Models.Any())
            {
                // Only the first model's JSON decides which extra columns exist; the keys in other
                // models are not consulted.
                var jsonString = _additionalDataField.GetStringValue(Models.First()) ?? "";


                _logger.Debug("jsonString: " + jsonString);

                var json = JsonConvert.DeserializeObject<Dictionary<string, object?>>(jsonString) ?? new();

                // True when the JSON has no keys, or when at least one of its keys is not already
                // a column. For example, current keys {A,B} with JSON {A,C} give true, while JSON
                // {A} gives false.
                var requireUpdate = !json.Any(s => json.Keys.All(k =>  _additionalData.Keys.Contains(k)));

                if (requireUpdate)
                {
                    // The old dynamic columns are removed before the new dictionary is swapped in,
                    // so stale titles are not left rendered.
                    _dataGrid?.RenderedColumns.RemoveAll(c => _additionalData.Keys.Contains(c.Title));

                    _additionalData = json;
                }
            }
        }

        private IEnumerable<string> AdditionalDataKeys()
        {
            if(_additionalData.Any())
                return _additionalData.Keys.ToList();
            return new List<string>();
        }

        private object? GetAdditionalData(TViewModel model, string key)
        {
            if(_additionalDataField != null && 
                _additionalData.Any() &&
                model != null)
            {
                // Parses this row's JSON on every call; a key missing from the row yields null.
                var json = JsonConvert.DeserializeObject<Dictionary<string, object?>>(_additionalDataField.GetStringValue(model) ?? "") ?? new();
                if (json.TryGetValue(key, out var value))
                    return value;
            }

            return null;
        }

        private IEnumerable<TViewModel> GetViewableModels()
        {
            var items = Models;
            if (!string.IsNullOrEmpty(_globalSearch))
            {
                IsLoading = true;
                // For each model, fields that are not IMultiGenericField are skipped, and the loop
                // stops at the first field that matches.
                items = items.Where((m) =>
                {
                    var result = false;
                    foreach (var field in Fields)
                    {
                        if (field is not IMultiGenericField<TViewModel> genericField) continue;

                        if (field.DisplayName == "Status")
                            result = GetStatusName?.Invoke(m)?.Contains(_globalSearch, StringComparison.OrdinalIgnoreCase) == true;
                        else if (field.DisplayName == "Requestor")
                        {
                            var fullNameWithComma = genericField.GetValue(m)?.ToString();

                            // Every space-separated word must appear somewhere in the value, in
                            // any order, so "ab cd" matches "Cd, Ab".
                            result = _globalSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                            .All(str => fullNameWithComma?.Contains(str, StringComparison.OrdinalIgnoreCase) == true);
                        }
                        else
                            result = genericField.GetValue(m)?.ToString()?.Contains(_globalSearch, StringComparison.OrdinalIgnoreCase) == true;

                        if (result) break;
                    }
                    return result;
                });
                IsLoading = false;
            }
            return items;
        }


        private async void OnRowClick(DataGridRowClickEventArgs<TViewModel> args)
        {
            _logger.Debug($"args.Item : {args.Item.Id}");
            // Passes the clicked item to the overload, which raises RowClicked.
            OnRowClick(args.Item);
        }

        private async void OnRowClick(TViewModel viewModel)
        {
            await RowClicked.InvokeAsync(viewModel);
        }
    }
}
