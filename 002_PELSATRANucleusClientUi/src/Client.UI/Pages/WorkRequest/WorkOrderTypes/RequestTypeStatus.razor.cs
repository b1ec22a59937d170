/*
 * Shows the statuses of one work request type in a MudDataGrid and lets the user edit them inline,
 * add a new one from a popover form, or delete one after a confirmation box. The render tree is
 * built by hand: BuildRenderTree lays out the card, grid and message box, and hands the toolbar,
 * add form and columns to BuildToolBar, BuildAddForm and BuildColumns. Adding, editing and
 * deleting each call ModelService, show a snackbar with the outcome, and then call GetData.
 * GetData reloads every status, keeps those whose WorkRequestTypeId matches RequestTypeId, and
 * suggests the next id. _workOrderStatusTypes feeds both the grid and the two validators,
 * _addStatus opens the popover, and _isValid enables its Add Status button.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NLog;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest.WorkOrderTypes;

[Authorize]
public class RequestTypeStatus : ComponentBase
{
	/// <inheritdoc />
	protected override async Task OnParametersSetAsync()
	{
		await base.OnParametersSetAsync();

		// Data loads only while the list is empty, so later parameter updates do not fetch again
		// once rows exist. If a fetch returned nothing, the list stays empty and the next
		// parameter update tries again.
		if (this._workOrderStatusTypes.Count == 0)
		{
			await this.GetData();
		}
	}

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudCard>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(cardBuilder =>
		{
			cardBuilder.OpenComponent<MudCardContent>(2);
			cardBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(contentBuilder =>
			{
				contentBuilder.OpenComponent<MudDataGrid<WorkRequestTypeStatusViewModel>>(4);
				// The grid is bound to the live list, so cell edits change these view model
				// objects directly until GetData replaces the list.
				contentBuilder.AddAttribute(5, "Items", (IEnumerable<WorkRequestTypeStatusViewModel>)this._workOrderStatusTypes);
				contentBuilder.AddAttribute(6, "EditMode", (DataGridEditMode?)DataGridEditMode.Cell);
				// With cell edit mode and a row-click trigger, clicking a row opens the
				// EditTemplate of each editable column in that row.
				contentBuilder.AddAttribute(7, "EditTrigger", (DataGridEditTrigger?)DataGridEditTrigger.OnRowClick);
				contentBuilder.AddAttribute(8, "ReadOnly", false);
				contentBuilder.AddAttribute(9, "SortMode", SortMode.Single);
				contentBuilder.AddAttribute(10, "CommittedItemChanges", EventCallback.Factory.Create<WorkRequestTypeStatusViewModel>(this, this.CommittedItemChanges));
				contentBuilder.AddAttribute(11, "Loading", this._isLoading);
				contentBuilder.AddAttribute(12, "Elevation", 0);
				contentBuilder.AddAttribute(13, "ToolBarContent", (RenderFragment)this.BuildToolBar);
				contentBuilder.AddAttribute(14, "Columns", (RenderFragment)this.BuildColumns);
				contentBuilder.CloseComponent();
			}));
			cardBuilder.CloseComponent();
		}));
		builder.CloseComponent();

		// The message box sits outside the card and stays hidden until DeleteStatus calls
		// ShowAsync through the reference captured below.
		builder.OpenComponent<MudMessageBox>(15);
		builder.AddAttribute(16, "Title", "Warning!");
		builder.AddAttribute(17, "CancelText", "Cancel");
		builder.AddAttribute(18, "MessageContent", (RenderFragment)(messageBuilder =>
		{
			messageBuilder.OpenComponent<MudText>(19);
			messageBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(21, "Are you sure you want to delete this status?")));
			messageBuilder.CloseComponent();
		}));
		builder.AddAttribute(22, "YesButton", (RenderFragment)(buttonBuilder =>
		{
			buttonBuilder.OpenComponent<MudButton>(23);
			buttonBuilder.AddAttribute(24, "Variant", Variant.Filled);
			buttonBuilder.AddAttribute(25, "Color", Color.Error);
			buttonBuilder.AddAttribute(26, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(27, "Delete")));
			buttonBuilder.CloseComponent();
		}));
		// Stores the rendered box so DeleteStatus can open it. Until the first render the property
		// is null.
		builder.AddComponentReferenceCapture(28, value => this.deleteMessageBox = (MudMessageBox)value);
		builder.CloseComponent();
	}

	private void BuildToolBar(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudStack>(0);
		builder.AddAttribute(1, "AlignItems", (AlignItems?)AlignItems.Start);
		builder.AddAttribute(2, "ChildContent", (RenderFragment)(stackBuilder =>
		{
			stackBuilder.OpenComponent<MudItem>(3);
			stackBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(itemBuilder =>
			{
				itemBuilder.OpenComponent<MudText>(5);
				itemBuilder.AddAttribute(6, "Align", Align.Start);
				itemBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(8, this.HeaderText)));
				itemBuilder.CloseComponent();
			}));
			stackBuilder.CloseComponent();

			stackBuilder.OpenComponent<MudItem>(9);
			stackBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(itemBuilder =>
			{
				itemBuilder.OpenComponent<MudButton>(11);
				itemBuilder.AddAttribute(12, "FullWidth", false);
				itemBuilder.AddAttribute(13, "StartIcon", Icons.Material.Filled.Add);
				// Only sets the flag. The event callback then re-renders the component, which
				// passes Open = true to the popover.
				itemBuilder.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this._addStatus = true; }));
				itemBuilder.AddAttribute(15, "Variant", Variant.Filled);
				itemBuilder.AddAttribute(16, "Color", Color.Primary);
				itemBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(18, "Add status")));
				itemBuilder.CloseComponent();

				itemBuilder.OpenComponent<MudPopover>(19);
				// The popover closes when _addStatus goes back to false, either from the Cancel
				// button or at the end of AddStatus.
				itemBuilder.AddAttribute(20, "Open", this._addStatus);
				itemBuilder.AddAttribute(21, "Class", "pa-3");
				itemBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(popoverBuilder =>
				{
					popoverBuilder.OpenComponent<MudForm>(23);
					popoverBuilder.AddAttribute(24, "IsValid", this._isValid);
					// The form reports its validation state here, and the Add Status button's
					// Disabled attribute reads it.
					popoverBuilder.AddAttribute(25, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => { this._isValid = value; }));
					popoverBuilder.AddAttribute(26, "ChildContent", (RenderFragment)this.BuildAddForm);
					popoverBuilder.CloseComponent();
				}));
				itemBuilder.CloseComponent();
			}));
			stackBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildAddForm(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudNumericField<int>>(0);
		// The arrows change the id in steps of 10, which matches the 10-spaced suggestion GetData
		// writes into _newStatusId.
		builder.AddAttribute(1, "Step", 10);
		builder.AddAttribute(2, "Validation", (object)new Func<int, string>(this.ValidateId));
		builder.AddAttribute(3, "Label", "Status Id");
		builder.AddAttribute(4, "Value", this._newStatusId);
		builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { this._newStatusId = value; }));
		builder.CloseComponent();

		builder.OpenComponent<MudTextField<string>>(6);
		builder.AddAttribute(7, "Label", "Status Name");
		builder.AddAttribute(8, "Validation", (object)new Func<string, string>(this.ValidateName));
		builder.AddAttribute(9, "FullWidth", false);
		builder.AddAttribute(10, "Class", "mb-2");
		builder.AddAttribute(11, "AutoFocus", true);
		builder.AddAttribute(12, "Value", this._newStatusName);
		builder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { this._newStatusName = value; }));
		builder.CloseComponent();

		builder.OpenComponent<MudButton>(14);
		// Cancel only hides the popover. The typed id and name stay in the fields for the next
		// time it opens.
		builder.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this._addStatus = false; }));
		builder.AddAttribute(16, "Variant", Variant.Filled);
		builder.AddAttribute(17, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(18, "Cancel")));
		builder.CloseComponent();

		builder.OpenComponent<MudButton>(19);
		builder.AddAttribute(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.AddStatus));
		builder.AddAttribute(21, "Variant", Variant.Filled);
		builder.AddAttribute(22, "Color", Color.Primary);
		builder.AddAttribute(23, "Disabled", !this._isValid);
		builder.AddAttribute(24, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(25, "Add Status")));
		builder.CloseComponent();
	}

	private void BuildColumns(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PropertyColumn<WorkRequestTypeStatusViewModel, int>>(0);
		builder.AddAttribute(1, "Property", (Expression<Func<WorkRequestTypeStatusViewModel, int>>)(p => p.StatusId));
		builder.AddAttribute(2, "Title", "Status Id");
		builder.AddAttribute(3, "InitialDirection", SortDirection.Ascending);
		builder.AddAttribute(4, "EditTemplate", (RenderFragment<CellContext<WorkRequestTypeStatusViewModel>>)(context => cellBuilder =>
		{
			cellBuilder.OpenComponent<MudNumericField<int>>(5);
			cellBuilder.AddAttribute(6, "Label", "Status Id");
			cellBuilder.AddAttribute(7, "Variant", Variant.Outlined);
			cellBuilder.AddAttribute(8, "Margin", Margin.Dense);
			// Locks the id of every status CanModify rejects, and also of 10 and 5000. Those two
			// still have an editable name: for status 10 CanModify returns true, so only this id
			// field is disabled.
			cellBuilder.AddAttribute(9, "Disabled", !this.CanModify(context.Item) || context.Item.StatusId == 5000 || context.Item.StatusId == 10);
			cellBuilder.AddAttribute(10, "Value", context.Item.StatusId);
			// Each value change is written into the row and saved through the service at once,
			// without waiting for the grid's own commit.
			cellBuilder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { context.Item.StatusId = value; this.CommittedItemChanges(context.Item); }));
			cellBuilder.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<PropertyColumn<WorkRequestTypeStatusViewModel, string>>(12);
		builder.AddAttribute(13, "Property", (Expression<Func<WorkRequestTypeStatusViewModel, string>>)(p => p.Name));
		builder.AddAttribute(14, "Title", "Status Name");
		builder.AddAttribute(15, "Sortable", (bool?)false);
		builder.AddAttribute(16, "EditTemplate", (RenderFragment<CellContext<WorkRequestTypeStatusViewModel>>)(context => cellBuilder =>
		{
			cellBuilder.OpenComponent<MudTextField<string>>(17);
			cellBuilder.AddAttribute(18, "Label", "Status Name");
			cellBuilder.AddAttribute(19, "Variant", Variant.Outlined);
			cellBuilder.AddAttribute(20, "Margin", Margin.Dense);
			cellBuilder.AddAttribute(21, "Disabled", !this.CanModify(context.Item));
			cellBuilder.AddAttribute(22, "Value", context.Item.Name);
			cellBuilder.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { context.Item.Name = value; this.CommittedItemChanges(context.Item); }));
			cellBuilder.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<TemplateColumn<WorkRequestTypeStatusViewModel>>(24);
		// The action column has no edit template, so clicking a row leaves the description or
		// delete button in place.
		builder.AddAttribute(34, "Editable", false);
		builder.AddAttribute(25, "CellTemplate", (RenderFragment<CellContext<WorkRequestTypeStatusViewModel>>)(context => cellBuilder =>
		{
			// Reserved ids 1, 2, 3, 10, 5000, 6000 and 6001 get a fixed description. Any other id
			// gets null, which selects the delete button below.
			var description = context.Item.StatusId switch
			{
				1 => "Default status when work request is created.",
				2 => "Default status when work request is pending acceptance.",
				3 => "Default status when work request is pending approval.",
				10 => "Default status when work request is pending work.",
				5000 => "Start of statuses that will be kept when project is closed.",
				6000 => "Default status when request is rejected.",
				6001 => "Default status of any item that isn't above 'Completed' will changed to when project is closed.",
				_ => null
			};

			// Rows with a description never render a delete button, so reserved statuses cannot be
			// removed from this grid.
			if (description != null)
			{
				cellBuilder.OpenComponent<MudText>(26);
				cellBuilder.AddAttribute(27, "Typo", Typo.caption);
				cellBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(29, description)));
				cellBuilder.CloseComponent();
			}
			else
			{
				cellBuilder.OpenComponent<MudIconButton>(30);
				cellBuilder.AddAttribute(31, "Icon", Icons.Material.Filled.Delete);
				cellBuilder.AddAttribute(32, "Size", Size.Small);
				cellBuilder.AddAttribute(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.DeleteStatus(context.Item); }));
				cellBuilder.CloseComponent();
			}
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Builds the input from the popover's values and tags it with the current RequestTypeId, so
	/// the new status belongs to the type being shown. The validators have already checked the
	/// values in the form before the button was enabled.
	/// </summary>
	private async void AddStatus()
	{
		this._logger.Debug($"Adding status: {this._newStatusId} - {this._newStatusName}.");

		var newStatusType = new WorkRequestTypeStatusInput
		{
			StatusId = this._newStatusId,
			Name = this._newStatusName,
			WorkRequestTypeId = this.RequestTypeId
		};

		var result = await this.ModelService.Create<WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel>(new ModelRequest<WorkRequestTypeStatusInput> { Value = newStatusType });

		// A null result counts as a failure, the same as Succeeded being false.
		if (result?.Succeeded ?? false)
		{
			this.Snackbar.Add($"Added status: {this._newStatusId} - {this._newStatusName}.", Severity.Success);
		}
		else
		{
			this.Snackbar.Add($"Failed to add status: {this._newStatusId} - {this._newStatusName}.", Severity.Error);
		}

		// Only the name is cleared here. GetData recomputes the id from the reloaded list.
		this._newStatusName = "";
		this._addStatus = false;

		// Reloading replaces the grid's list with the server's copy, so the new row appears in the
		// server's order and with its assigned Id.
		await this.GetData();
	}

	/// <summary>
	/// Returns false for null and for the default statuses 1, 2, 3, 6000 and 6001. For example, 10
	/// and 5000 return true, so their names stay editable.
	/// </summary>
	private bool CanModify(WorkRequestTypeStatusViewModel status)
	{
		return status != null && status.StatusId != 1 &&
					 status.StatusId != 2 &&
					 status.StatusId != 3 &&
					 status.StatusId != 6000 &&
					 status.StatusId != 6001;
	}

	/// <summary>
	/// AutoMapper turns the edited view model into the input type that Update expects. The reload
	/// afterwards discards any local edit the server did not keep.
	/// </summary>
	private async void CommittedItemChanges(WorkRequestTypeStatusViewModel status)
	{
		this._logger.Debug($"Updating status: {status.StatusId}.");

		var statusDto = this.Mapper.Map<WorkRequestTypeStatusInput>(status);

		var result = await this.ModelService.Update<WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel>(new ModelRequest<WorkRequestTypeStatusInput>
		{ Value = statusDto });

		if (result?.Succeeded ?? false)
		{
			this.Snackbar.Add($"Updated status: {status.StatusId} - {status.Name}.", Severity.Success);
		}
		else
		{
			this.Snackbar.Add($"Failed to update status: {status.StatusId} - {status.Name}.", Severity.Error);
		}

		await this.GetData();
	}

	private async void DeleteStatus(WorkRequestTypeStatusViewModel status)
	{
		// If the message box reference has not been captured yet, the click does nothing.
		if (this.deleteMessageBox != null)
		{
			// ShowAsync yields a nullable bool, and cancelling or dismissing the box yields no
			// value, which aborts the delete. No "No" button is configured, so the only other
			// outcome is the Delete button's value.
			if (!(await this.deleteMessageBox.ShowAsync()).HasValue)
			{
				return;
			}

			this._logger.Debug($"Deleting status: {status.StatusId} - {status.Name}.");

			// The delete is keyed on the row's Id, not on StatusId, which is only the user-facing
			// number.
			var result = await this.ModelService.Delete<WorkRequestTypeStatusViewModel>(new ModelRequest<int> { Value = status.Id });

			if (result?.Succeeded ?? false)
			{
				this.Snackbar.Add($"Deleted status: {status.StatusId} - {status.Name}.", Severity.Success);
			}
			else
			{
				this.Snackbar.Add($"Failed to delete status: {status.StatusId} - {status.Name}.", Severity.Error);
			}

			await this.GetData();
		}
	}

	/// <summary>
	/// Every StateHasChanged call goes through InvokeAsync, because the async void handlers that
	/// call this method may resume outside the renderer's synchronization context. The first render
	/// shows the grid's loading indicator while the fetch runs.
	/// </summary>
	private async ValueTask GetData()
	{
		this._isLoading = true;
		await InvokeAsync(this.StateHasChanged);

		this._logger.Debug("Getting statuses");

		var getResult = await this.ModelService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
		// On a failed or empty fetch the current list is left untouched. The id suggestion and the
		// loading flag are still reset afterwards.
		if (getResult != null && getResult.Succeeded && getResult.Result != null && getResult.Result.Count() > 0)
		{
			this._logger.Debug($"Found {getResult.Result.Count()} statuses.");

			// The service returns statuses for all types, and only those of RequestTypeId are
			// kept.
			this._workOrderStatusTypes = getResult.Result.Where(t => t.WorkRequestTypeId == this.RequestTypeId).ToList();

			await InvokeAsync(this.StateHasChanged);
		}

		// The suggestion is based on the filtered count. For example, 4 statuses give (4 - 1) * 10
		// = 30. An empty list gives -10, which ValidateId reports as not greater than 0.
		this._newStatusId = (this._workOrderStatusTypes.Count - 1) * 10;
		this._isLoading = false;
		await InvokeAsync(this.StateHasChanged);
	}

	private async void OnCancel()
	{
		// The list is cleared first, so if the fetch brings back nothing the grid ends up empty
		// instead of showing stale rows.
		this._workOrderStatusTypes.Clear();

		await this.GetData();
	}

	/// <summary>
	/// Sends one Create call per row, awaiting each one in turn. The results are not inspected and
	/// no reload follows.
	/// </summary>
	private async void OnSubmit()
	{
		foreach (var item in this._workOrderStatusTypes)
		{
			var itemModel = this.Mapper.Map<WorkRequestTypeStatusInput>(item);
			await this.ModelService.Create<WorkRequestTypeStatusInput, WorkRequestTypeStatusViewModel>(new ModelRequest<WorkRequestTypeStatusInput> { Value = itemModel });
		}
	}

	/// <summary>
	/// Returns an empty string when the id is acceptable. The uniqueness check runs second and
	/// overwrites the range message. For example, 0 gives "must be greater than 0", while an
	/// existing 10 gives "must be unique". Uniqueness is checked only against the statuses of the
	/// current type.
	/// </summary>
	private string ValidateId(int id)
	{
		var result = "";

		if (id <= 0)
		{
			result = "Status Id must be greater than 0";
		}
		if (this._workOrderStatusTypes.Any(t => t.StatusId == id))
		{
			result = "Status Id must be unique";
		}

		return result;
	}

	/// <summary>
	/// Names are compared with ==, which is ordinal and case-sensitive, so "Open" and "open" both
	/// pass. A duplicate message replaces the required message.
	/// </summary>
	private string ValidateName(string name)
	{
		var result = "";

		if (string.IsNullOrWhiteSpace(name))
		{
			result = "Status Name is required";
		}
		if (this._workOrderStatusTypes.Any(t => t.Name == name))
		{
			result = "Status Name must be unique";
		}

		return result;
	}

	#region Fields

	/// <summary>
	/// NLog logger named after this class, used for the debug traces of each service call.
	/// </summary>
	private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
	private bool _addStatus;
	private bool _isLoading;
	private bool _isValid;
	private int _newStatusId;
	private string _newStatusName = "";
	/// <summary>
	/// Starts empty, which makes the first OnParametersSetAsync load the data.
	/// </summary>
	private List<WorkRequestTypeStatusViewModel> _workOrderStatusTypes = new();

	#endregion

	#region Properties

	[Inject] private IDialogService DialogService { get; set; } = null!;

	/// <summary>
	/// Shown at the top of the toolbar, above the Add status button.
	/// </summary>
	private string HeaderText => $"Note: Ids above {5000} will be kept after project is closed.";

	[Inject] private IMapper Mapper { get; set; } = null!;

	private MudMessageBox? deleteMessageBox { get; set; }
	/// <summary>
	/// The service is typed on the WorkRequestTypeStatus model, while each call names the input and
	/// view model types it converts between.
	/// </summary>
	[Inject] private IModelService<WorkRequestTypeStatus> ModelService { get; set; } = null!;
	[Parameter]
	[SupplyParameterFromQuery] public int RequestTypeId { get; set; }
	[Inject] private ISnackbar Snackbar { get; set; } = null!;

	#endregion
}
