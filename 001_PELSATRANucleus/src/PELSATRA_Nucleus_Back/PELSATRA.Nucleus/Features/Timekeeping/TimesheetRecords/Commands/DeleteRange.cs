/*
 * Deletes a batch of timesheet records chosen by id, but only those the caller may change. It
 * loads the records matching the requested ids, then checks each distinct parent timesheet; unless
 * every one is in New or NeedsAttention status, it throws a PermissionsException and deletes
 * nothing. Each record is then traced through its task to its project, and the project's company
 * type picks which pair of permissions applies. A record is removed if the user holds the general
 * modify permission, or owns the timesheet and holds the own-hours permission. All deletions are
 * saved together at the end, and any exception becomes a failure response.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Commands
{ 
    class DeleteRangeHandler : DeleteRangeCommandHandler<Data.Models.TimesheetRecord, Data.ViewModels.TimesheetRecordViewModel>
    {
        public DeleteRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor, IZipper zipper, IApplicationDbContext context) : base(unitOfWork, mapper, zipper, accessor, context)
        {
        }
        public override async Task<IServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>> Handle(DeleteRangeCommand<Data.ViewModels.TimesheetRecordViewModel> request, CancellationToken cancellationToken)
        {
            try
            {
                ClaimsPrincipal? user = this._accessor.HttpContext?.User;
                User? currentUser = await user.GetCurrentUserFromUnitOfWork(_unitOfWork);
                IEnumerable<int> deleteIds = request.Ids;
                IEnumerable<Data.Models.TimesheetRecord> oldItems = await _unitOfWork.Repository<Data.Models.TimesheetRecord>().GetAll(true);
                // Filtering runs in memory over every record, so requested ids with no matching
                // record are ignored. This deferred query is enumerated again at each later use.
                oldItems = oldItems.Where(tr => deleteIds.Contains(tr.Id));
                // Distinct makes each timesheet get checked only once; for example, records with
                // TimesheetId 7, 7 and 9 give [7, 9].
                List<int?> deletTimesheetIds = oldItems.Select(tr => tr.TimesheetId).Distinct().ToList();
                List<Timesheet> timesheets = new();
                // The status check runs before any delete, so one timesheet in another status
                // fails the whole request and no record is removed.
                foreach (int? timesheetId in deletTimesheetIds)
                {
                    Timesheet? sheet = await _unitOfWork.Repository<Data.Models.Timesheet>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == timesheetId);
                    if (sheet.StatusId != (int)Enumerations.TimesheetStatus.New &&
                        sheet.StatusId != (int)Enumerations.TimesheetStatus.NeedsAttention)
                        throw new PermissionsException("User doesn't have the correct permissions.");
                    timesheets.Add(sheet);
                }
                List<Data.ViewModels.TimesheetRecordViewModel> deleted = new();
                foreach(Data.Models.TimesheetRecord oldItem in oldItems)
                {
                    // Reuses the sheets already loaded by the status loop instead of querying
                    // again.
                    Timesheet? timesheet = timesheets.FirstOrDefault(t => t.Id == oldItem.TimesheetId);
                    BaseTask? task = await _unitOfWork.Repository<Data.Models.BaseTask>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == oldItem.TaskId);
                    // Records whose task or project cannot be found are skipped without error and
                    // left out of the returned list.
                    if (task != null)
                    {
                        Project? project = await _unitOfWork.Repository<Data.Models.Project>().Entities.AsNoTracking().FirstOrDefaultAsync(p => p.Id == task.ProjectId);
                        if (project != null)
                        {
                            // The same company-type test picks both permissions: the first allows
                            // changing any record, the second only records on the user's own
                            // timesheet.
                            var permission1 = ProjectUtilities.IsSiemensProject(project.CompanyType)
                                ? Permissions.CanModifyHoursSiemensProjects
                                : Permissions.CanModifyHoursViableProjects;
                            var permission2 = ProjectUtilities.IsSiemensProject(project.CompanyType)
                                ? Permissions.CanModifyOwnHoursSiemensProjects
                                : Permissions.CanModifyOwnHoursViableProjects;
                            // Example: a user without permission1 whose Id matches the timesheet's
                            // OwnerId and who holds permission2 may delete the record; with a
                            // different OwnerId the record is skipped.
                            if (user.HasPermission(permission1) || (
                                    timesheet != null &&
                                    timesheet.OwnerId == currentUser?.Id &&
                                    user.HasPermission(permission2))) 
                            {
                                // Delete only stages the removal; nothing is written until the
                                // Save below.
                                await _unitOfWork.Repository<Data.Models.TimesheetRecord>().Delete(oldItem);
                                deleted.Add(this._mapper.Map<Data.ViewModels.TimesheetRecordViewModel>(oldItem));
                            }
                        }
                    }
                }
                // A single save after the loop commits all staged deletions together.
                await _unitOfWork.Save(cancellationToken);
                return ServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>.Deleted<Data.Models.TimesheetRecord>(deleted);
            }
            catch (Exception ex)
            {
                return ServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>.Failure(ex);
            }
        }
    }
}
