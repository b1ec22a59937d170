/*
 * Renders an authorized list of work request types as a MudTable built directly in
 * BuildRenderTree. On initialization, GetViewModels loads every type through ModelService into
 * _workRequestTypes and re-renders. Clicking a row navigates to that type's route, and the pager
 * holds a button that opens the new-type page. Each row's delete button calls Delete, which
 * removes the type and then its statuses. It then reports the outcome in a snackbar and reloads
 * the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NLog;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes;

[Route("/workrequests/types")]
[Authorize]
public class RequestTypes : ComponentBase
{
  private readonly ILogger _logger = LogManager.GetCurrentClassLogger();


  [Inject]
  private IModelService<Data.Models.WorkRequestType> ModelService { get; set; } = null!;

  [Inject]
  private IModelService<Data.Models.WorkRequestTypeStatus> StatusService { get; set; } = null!;

  [Inject]
  private NavigationManager NavigationManager { get; set; } = null!;

  [Inject]
  private ISnackbar Snackbar { get; set; } = null!;

  /// <summary>
  ///   Work request view models.
  /// </summary>
  private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();

  protected override async Task OnInitializedAsync()
  {
    await base.OnInitializedAsync();
    await GetViewModels();
  }

  /// <summary>
  ///   Deletes the specified work request type view model.
  /// </summary>
  private async void Delete(WorkRequestTypeViewModel request)
  {
    // Statuses are touched only after the type deletion succeeds, so a failed type deletion leaves
    // every status in place.
    var typeResponse = await ModelService.Delete<WorkRequestTypeViewModel>(new ModelRequest<int> {Value = request.Id});
    if (typeResponse?.Succeeded == true)
    {
      // Fetches all statuses and filters them here by type id. A null response or null result
      // becomes an empty list, so nothing is deleted. ToList fixes the set before the deletes run.
      var deletedStatuses = ((await StatusService.Get<WorkRequestTypeStatusViewModel>(
                               new ModelRequest()))?.Result ?? Enumerable.Empty<WorkRequestTypeStatusViewModel>())
                           .Where(s => s.WorkRequestTypeId == request.Id)
                           .ToList();
      foreach (var status in deletedStatuses)
      {
        // Each status delete's response is not read, so the snackbar reflects only the outcome of
        // the type deletion.
        await StatusService.Delete<WorkRequestTypeStatusViewModel>(new ModelRequest<int> {Value = status.Id});
      }
    }


    if (typeResponse?.Succeeded == true)
    {
      Snackbar.Add($"Successfully deleted {request.Name} request type.", MudBlazor.Severity.Success);
      // Reloading pulls the list from the service again, so the deleted row no longer appears.
      await GetViewModels();
    }
    else
    {
      Snackbar.Add($"Failed to delete {request.Name} request type.", MudBlazor.Severity.Error);
    }
  }

  private async ValueTask GetViewModels()
  {
    var response = await ModelService.Get<WorkRequestTypeViewModel>(new ModelRequest());
    // On a null response, a failure or a null result, the previous list is kept. On the first load
    // that list is still empty, so the table shows no rows.
    if (response is null || !response.Succeeded || response.Result is null)
      return;
    _workRequestTypes = response.Result;
    // InvokeAsync runs StateHasChanged on the renderer's context, because this method also runs
    // from Delete after its awaits.
    await InvokeAsync(StateHasChanged);
  }

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // Sequence numbers are fixed literals that the renderer uses to diff output, so each must stay
    // constant and not repeat within its builder. Numbers 30–38 were added after the rest.
    builder.OpenComponent<MudTable<WorkRequestTypeViewModel>>(0);
    builder.AddAttribute(1, "Items", _workRequestTypes);
    builder.AddAttribute(2, "OnRowClick",
      EventCallback.Factory.Create<TableRowClickEventArgs<WorkRequestTypeViewModel>>(
        this, args => NavigationManager.NavigateTo(Routes.WorkRequestType(args.Item.Id))));
    builder.AddAttribute(3, "HeaderContent", (RenderFragment)(header =>
    {
      header.OpenComponent<MudTh>(4);
      header.AddAttribute(5, "ChildContent", (RenderFragment)(cell => cell.AddMarkupContent(6, "Name")));
      header.CloseComponent();
      // This empty header cell sits above the delete-button column, so the header and rows have
      // the same number of cells.
      header.OpenComponent<MudTh>(38);
      header.CloseComponent();
    }));
    builder.AddAttribute(7, "RowTemplate", (RenderFragment<WorkRequestTypeViewModel>)(item => row =>
    {
      row.OpenComponent<MudTd>(8);
      row.AddAttribute(9, "ChildContent", (RenderFragment)(cell => cell.AddContent(10, item.Name)));
      row.CloseComponent();
      // The type's delete button (Delete above), which does not open the type as a click on its row does.
      row.OpenComponent<MudTd>(30);
      row.AddAttribute(31, "ChildContent", (RenderFragment)(cell =>
      {
        cell.OpenElement(32, "span");
        cell.AddEventStopPropagationAttribute(33, "onclick", true);
        cell.OpenComponent<MudIconButton>(34);
        cell.AddAttribute(35, "title", "Delete");
        cell.AddAttribute(36, "Icon", Icons.Material.Filled.Delete);
        cell.AddAttribute(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(item)));
        cell.CloseComponent();
        cell.CloseElement();
      }));
      row.CloseComponent();
    }));
    builder.AddAttribute(11, "PagerContent", (RenderFragment)(pager =>
    {
      pager.OpenComponent<MudStack>(12);
      pager.AddAttribute(13, "Row", true);
      pager.AddAttribute(14, "Justify", (Justify?)Justify.FlexEnd);
      pager.AddAttribute(15, "Spacing", 0);
      pager.AddAttribute(16, "ChildContent", (RenderFragment)(stack =>
      {
        stack.OpenComponent<MudIconButton>(17);
        stack.AddAttribute(18, "Title", "Add new work request type");
        stack.AddAttribute(19, "Icon",
          "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
        stack.AddAttribute(20, "Variant", Variant.Filled);
        stack.AddAttribute(21, "Color", Color.Tertiary);
        stack.AddAttribute(22, "Class", "rounded-0 ma-2");
        stack.AddAttribute(23, "OnClick",
          EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/workrequests/types/new")));
        stack.CloseComponent();
      }));
      pager.CloseComponent();
    }));
    builder.CloseComponent();
  }
}
