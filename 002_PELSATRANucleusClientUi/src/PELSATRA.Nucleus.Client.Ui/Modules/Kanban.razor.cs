/*
 * Renders a generic Blazor Kanban board that places view models into drop zones keyed by status id
 * and saves a card's new status when it is dragged. On initialization, only fields carrying
 * CardViewAttribute are kept, ordered by DisplayOrder. The field whose DisplayName is "Status"
 * links each card to a zone. ItemSelector decides which zone a card belongs to, ItemUpdated saves
 * the move through the model service and rolls it back on failure, and OnCardClick opens a detail
 * page.
 */
namespace PELSATRA.Nucleus.Client.UI.Modules;

using AutoMapper;
using Humanizer;
using Nucleus.Services;

using PELSATRA.Blazor.UI.Generic;
using UI.Components;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using NLog;

[Authorize]
public partial class Kanban<TModel, TViewModel, TUpdateInput, TStatus> : BaseGeneric<TViewModel>, IMultiGeneric<TViewModel>
    where TModel : BaseModel
    where TViewModel : BaseViewModel
    where TUpdateInput : class, IModel
    where TStatus : class, IModel {
    private const string OpenCardIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M15,3l2.3,2.3l-2.89,2.87l1.42,1.42L18.7,6.7L21,9V3H15z M3,9l2.3-2.3l2.87,2.89l1.42-1.42L6.7,5.3L9,3H3V9z M9,21 l-2.3-2.3l2.89-2.87l-1.42-1.42L5.3,17.3L3,15v6H9z M21,15l-2.3,2.3l-2.87-2.89l-1.42,1.42l2.89,2.87L15,21h6V15z\"/></g></g></g>";

    /// <summary>
    /// The logger name includes TModel so log entries from boards over different models can be told
    /// apart.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger($"Kanban | {typeof(TModel).Name}");
    [Parameter] public bool IsLoading { get; set; } = false;
    [Parameter] public IEnumerable<int> ExcludedStatusIds { get; set; } = Enumerable.Empty<int>();
    [Parameter] public IEnumerable<TStatus> Statuses { get; set; } = default!;
    [Parameter] public IEnumerable<TViewModel> Models { get; set; } = Enumerable.Empty<TViewModel>();
    [Parameter] public string NavigationUrl { get; set; } = string.Empty;
    /// <summary>
    /// An optional extra filter that is combined with AND with the status match; it receives the
    /// zone id parsed as an int.
    /// </summary>
    [Parameter] public Func<TViewModel, int, bool>? ShouldShow { get; set; } = default!;
    /// <summary>
    /// Builds the update payload for a drop; when null, AutoMapper maps the whole view model to
    /// TUpdateInput instead.
    /// </summary>
    [Parameter] public Func<TViewModel, int, TUpdateInput> SetupInput { get; set; } = default!;

    [Inject] private IMapper Mapper { get; set; } = default!;
    [Inject] private IModelService<TModel> ModelService { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    public void Refresh() => StateHasChanged();

    protected override void OnInitialized() {
        base.OnInitialized();
        Fields = IGenericField<TViewModel>.Create(this);
        Fields = Fields.Where(fi => fi.Attributes.Any(a => a is CardViewAttribute)).OrderBy(fi => fi.DisplayOrder).ToList();

        var completedOnProperty = typeof(TViewModel).GetProperty("CompletedOn");

        _logger.Debug($"Fields.Count : {Fields.Count()}");
    }

    protected override void OnParametersSet() {
        base.OnParametersSet();

        _logger.Debug($"Models.Count : {Models.Count()}");
        // The container is null until the first render, hence the null check; refreshing it
        // re-runs ItemSelector against the new Models.
        _dropContainer?.Refresh();
    }

    private IEnumerable<TViewModel> GetViewableModels() => Models;

    private MudDropContainer<TViewModel>? _dropContainer;

    /// <summary>
    /// A card with Status 3 matches zone "3" only if ShouldShow also returns true, and never
    /// matches zone "4". Without a Status field, no card is shown in any zone. A zone id that is
    /// not an integer makes int.Parse throw.
    /// </summary>
    private bool ItemSelector(TViewModel viewModel, string dropZoneId) {
        var statusField = Fields.FirstOrDefault(f => f.DisplayName == "Status");

        bool showViewModel = true;

        if (ShouldShow is not null) {
            showViewModel = ShouldShow(viewModel, int.Parse(dropZoneId));
        }

        if (statusField is not null) {
            var value = statusField.Property.GetValue(viewModel);

            _logger.Debug($"{statusField.DisplayName} : {value}");
            _logger.Debug($"DropZoneId : {dropZoneId}");

            return value?.ToString() == dropZoneId && showViewModel;
        }

        return false;
    }

    private async void ItemUpdated(MudItemDropInfo<TViewModel> dropItem) {
        var statusField = Fields.FirstOrDefault(f => f.DisplayName == "Status");

        if (statusField is not null && dropItem.Item is not null) {

            var oldValue = statusField.Property.GetValue(dropItem.Item);

            // The new status is written before the input is built, so SetupInput or the mapper
            // sees the moved value.
            statusField.Property.SetValue(dropItem.Item, int.Parse(dropItem.DropzoneIdentifier));

            var input = SetupInput is not null ? SetupInput(dropItem.Item, int.Parse(dropItem.DropzoneIdentifier)) : Mapper.Map<TUpdateInput>(dropItem.Item);

            var updateResponse = await ModelService.Update<TUpdateInput, TViewModel>(new ModelRequest<TUpdateInput> { Value = input });

            // A null response counts as a failure.
            if (updateResponse?.Succeeded ?? false) {
                Snackbar.Add($"Status updated for {dropItem.Item}.", Severity.Success);
            }
            else {
                // Restoring the previous status sends the card back to its original zone on the
                // next render.
                statusField.Property.SetValue(dropItem.Item, oldValue);

                Snackbar.Add($"Failed to update {dropItem.Item}.", Severity.Error);
            }

            // The method is async void, so the re-render after the await is marshalled back
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
    }

    private void OnCardClick(TViewModel model) {
        _logger.Debug($"model : {model.Id}");

        // An empty URL disables navigation; with "/tasks" and Id 7, the target is "/tasks/7".
        if (!string.IsNullOrEmpty(NavigationUrl)) {
            NavigationManager.NavigateTo($"{NavigationUrl}/{model.Id}", forceLoad: false, replace: false);
        }
    }
}
