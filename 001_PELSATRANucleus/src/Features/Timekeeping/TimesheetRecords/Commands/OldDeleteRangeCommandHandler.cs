/*
 * Deletes a batch of timesheet records by id. All of the records must belong to one timesheet
 * whose status id is 10 or 20. Each record is then checked on its own: its task and project are
 * looked up, and the project's company type picks which pair of permissions applies. Records the
 * user may not change are skipped instead of failing the batch. Changes are saved once at the end,
 * and the response carries only the records actually deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Procurement.Projects;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using Exception = System.Exception;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Commands;

internal class OldDeleteRangeCommandHandler :
	DeleteRangeCommandHandler<TimesheetRecord, TimesheetRecord>
{
	public OldDeleteRangeCommandHandler(IUnitOfWork unitOfWork, IMapper mapper,
		IHttpContextAccessor accessor, IZipper zipper,
		IApplicationDbContext context)
		: base(unitOfWork, mapper, zipper, accessor, context)
	{
	}

	public override async Task<IServiceResponse<IEnumerable<TimesheetRecord>>>
		Handle(
			DeleteRangeCommand<TimesheetRecord> request,
			CancellationToken cancellationToken)
	{
		try
		{
			var user = _accessor.HttpContext?.User;

			if (user == null)
				throw new("User not found");

			var deleteIds = request.Ids;

			var oldItems = await _unitOfWork
				.Repository<TimesheetRecord>().GetAll();

			// Ids that match no record are dropped silently, so the result can be shorter than the
			// request.
			oldItems = oldItems.Where(tr => deleteIds.Contains(tr.Id));
			var deletTimesheetIds = oldItems
				.Select(tr => tr.TimesheetId).Distinct().ToList();

			// An empty list passes this check, and the lookup below then searches for the default
			// id value.
			if (deletTimesheetIds.Count > 1)
				throw new Exception("Cannot delete timesheet records " +
				                    "from different timesheets");

			var timesheet = await _unitOfWork.Repository<Timesheet>()
				.Entities.AsNoTracking()
				.FirstOrDefaultAsync(
					t => t.Id == deletTimesheetIds.FirstOrDefault(),
					CancellationToken.None);

			if (timesheet == null)
				throw new("Timesheet not found");

			var userClaim = user.GetUserClaims();
			// currentUser is null when no user has the claim's email, and the ownership comparison
			// below then compares the owner id with null.
			var currentUser = await _unitOfWork.Repository<User>().Entities
				.AsNoTracking().FirstOrDefaultAsync(
					u => u.Email == userClaim.Email,
					CancellationToken.None);

			// Status is checked before any record is touched, so a wrong status fails the whole
			// batch with a permission error.
			if (timesheet.StatusId is not 20
			    and not 10)
				throw new PermissionsException(
					"User doesn't have the correct permissions.");

			var deleted = new List<TimesheetRecord>();

			foreach (var oldItem in oldItems)
			{
				var task = await _unitOfWork.Repository<BaseTask>().Entities
					.AsNoTracking()
					.FirstOrDefaultAsync(
						t => t.Id == oldItem.TaskId,
						CancellationToken.None);

				// Records whose task or project cannot be found are skipped without error.
				if (task == null)
					continue;

				var project = await _unitOfWork.Repository<Project>().Entities
					.AsNoTracking()
					.FirstOrDefaultAsync(
						p => p.Id == task.ProjectId,
						CancellationToken.None);

				if (project == null)
					continue;

				var editAllHoursPermission =
					ProjectUtilities.IsSiemensProject(project.CompanyType)
						? Permissions.CanModifyHoursSiemensProjects
						: Permissions.CanModifyHoursViableProjects;

				var editOwnHoursPermission =
					ProjectUtilities.IsSiemensProject(project.CompanyType)
						? Permissions.CanModifyOwnHoursSiemensProjects
						: Permissions.CanModifyOwnHoursViableProjects;

				// Older rule: can modify all hours
				if (!user.HasPermission(editAllHoursPermission))
				{
					// Newer rule: can modify owned hours
					if (timesheet.OwnerId != currentUser?.Id ||
					    !user.HasPermission(editOwnHoursPermission))
						continue;
				}

				await _unitOfWork.Repository<TimesheetRecord>()
					.Delete(oldItem);

				deleted.Add(oldItem);
			}

			// Save runs once after the loop, even when no record passed the checks.
			await _unitOfWork.Save(cancellationToken);
			return ServiceResponse<IEnumerable<TimesheetRecord>>.Deleted(
				deleted);
		}
		catch (Exception ex)
		{
			// Every exception raised above, including the permission error, is returned as a
			// failure response instead of propagating.
			return ServiceResponse<IEnumerable<TimesheetRecord>>.Failure(ex);
		}
	}
}
