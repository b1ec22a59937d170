/*
 * Inserts or updates a batch of timesheet records, keeping only those whose task belongs to a
 * project the current user may edit hours on. For each record it loads the stored copy, the task,
 * any work-order task with its parent work order and batch request, and the task's project. It
 * then checks permissions and sets the record's charge number. Records that pass are inserted if
 * new, updated if their hours, task or shift differ, or left unchanged. A single save runs after
 * the loop. Any exception turns the whole call into a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Features.Procurement.Projects;
using PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries;
using PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using System.Linq.Expressions;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Commands
{
    /// <summary>
    /// Handles the mass upsert of <see cref="TimesheetRecord"/>.
    /// </summary>
    internal class OldUpsertRangeHandler : UpsertRangeCommandHandler<TimesheetRecord, TimesheetRecord, TimesheetRecord>
    {
        /// <summary>
        /// Constructs a new instance of <see cref="OldUpsertRangeHandler"/>.
        /// </summary>
        /// <param name="unitOfWork">The value for <see cref="GenericCommandHandler{TModel}.UnitOfWork"/>.</param>
        /// <param name="mapper">The value for <see cref="GenericCommandHandler{TModel}.Mapper"/>.</param>
        /// <param name="accessor">The value for <see cref="GenericCommandHandler{TModel}.Accessor"/>.</param>
        /// <param name="zipper">The value for <see cref="GenericCommandHandler{TModel}.Zipper"/>.</param>
        /// <param name="context">The value for <see cref="GenericCommandHandler{TModel}.Context"/>.</param>
        public OldUpsertRangeHandler(
            IUnitOfWork unitOfWork, 
            IMapper mapper, 
            IHttpContextAccessor accessor, 
            IZipper zipper, 
            IApplicationDbContext context) 
            : base(unitOfWork, mapper, zipper, accessor, context) { }

        /// <inheritdoc />
        /// <remarks>Only upserts the <see cref="TimesheetRecord"/>s the user is permitted to modify.</remarks>
        public override async Task<IServiceResponse<IEnumerable<TimesheetRecord>>> Handle(UpsertRangeCommand<TimesheetRecord, TimesheetRecord> command, CancellationToken cancellationToken)
        {
            try
            {
                IEnumerable<TimesheetRecord> upserts = command.Upserts;

                List<TimesheetRecord> success = new();

                // With no upserts, First throws and the catch returns a failure. If the first
                // record's TimesheetId is null, GetValueOrDefault yields 0.
                int timesheetId = upserts.Select(x => x.TimesheetId).Distinct().ToList().First().GetValueOrDefault();
                Timesheet parentTimesheet = await _unitOfWork.Repository<Timesheet>().GetById(timesheetId, true);

                foreach (
                    TimesheetRecord upsert in upserts)
                {
                    // The stored copy is loaded untracked, so comparing it with the incoming
                    // record does not attach it to the context.
                    TimesheetRecord? existing = await _unitOfWork.Repository<TimesheetRecord>().Entities.AsNoTracking().Include(e => e.Task).FirstOrDefaultAsync(e => e.Id == upsert.Id);

                    //Grab any workorderTasks
                    BaseTask? task = await _unitOfWork.Repository<BaseTask>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == upsert.TaskId);
                    // The same TaskId is looked up as a work-order task; a non-null result marks
                    // the task as belonging to a work order.
                    WorkOrderTask? workOrderTask = await _unitOfWork.Repository<WorkOrderTask>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == upsert.TaskId);

                    WorkOrder? parentWorkOrder = null;
                    BatchRequest? parentRequest = null;

                    if (workOrderTask != null)
                    {
                        // FirstAsync throws if the referenced work order is missing, which fails
                        // the whole batch.
                        parentWorkOrder = await _unitOfWork.Repository<WorkOrder>().Entities.AsNoTracking().FirstAsync(wo => wo.Id == workOrderTask.WorkOrderId);
                    }

                    if (parentWorkOrder?.ParentId != null)
                    {
                        // Only work orders whose RequestType is "BatchRequest" can match, and the
                        // as-cast leaves parentRequest null for any other type.
                        parentRequest = (await _unitOfWork.Repository<WorkOrder>().Entities.AsNoTracking().Where(wr => wr.RequestType.Equals("BatchRequest")).FirstOrDefaultAsync(wr => wr.Id == parentWorkOrder.ParentId)) as BatchRequest;
                    }

                    // Records whose task is missing or has no project are skipped silently and do
                    // not appear in the success list.
                    if(task?.ProjectId != null)
                    { 

                        //Grab the project and all the stuff.
                        Project? project = await _unitOfWork.Repository<Project>().Entities.AsNoTracking().Include(e => e.ProjectTemplate).Include(e => e.LaborChargeNumber).FirstOrDefaultAsync(e => e.Id == task.ProjectId);

                        if (project != null)
                        {
                            // The user is read from the current HTTP request, so this handler
                            // needs an active HttpContext.
                            ClaimsPrincipal user = _accessor.HttpContext.User;
                            PELSATRA.Nucleus.Data.Models.User currentUser = await user.GetCurrentUserFromUnitOfWork(_unitOfWork);

                            // The project's company type chooses which pair of permissions
                            // applies: one to modify any hours, one to modify only your own.
                            Permissions hourPerm = (ProjectUtilities.IsSiemensProject(project.CompanyType) ? Permissions.CanModifyHoursSiemensProjects : Permissions.CanModifyHoursViableProjects);
                            Permissions hourPermOwn = (ProjectUtilities.IsSiemensProject(project.CompanyType) ? Permissions.CanModifyOwnHoursSiemensProjects : Permissions.CanModifyOwnHoursViableProjects);

                            //if you can't edit anything then bail
                            if (
                                (TimesheetTaskUtilities.CanShowTask(project.ProjectTemplate, project))

                            &&
                                ((user.HasPermission(hourPerm))
                                    || (user.HasPermission(hourPermOwn)
                                        && await IsTimesheetOwnedBy(upsert.TimesheetId, currentUser)
                                        && (existing == null || await IsTimesheetOwnedBy(existing.TimesheetId, currentUser))))
                            )
                            {

                                // A fixed-billing batch request redirects the charge; any other
                                // case, including no batch request, uses the project's labor
                                // charge number.
                                if (parentRequest?.BillingType == BillingType.Fixed)
                                {
                                    upsert.ChargeNumber = parentRequest.RedirectChargeNumber;
                                }
                                else
                                {
                                    upsert.ChargeNumber = project.LaborChargeNumber.Name;
                                }

                                // No stored record with this Id means the record is new and is
                                // inserted.
                                if (existing == null)
                                {
                                    await _unitOfWork.Repository<TimesheetRecord>().Insert(upsert);

                                    success.Add(upsert);
                                }
                                else
                                {
                                    // Update runs only when regular hours, overtime hours, task or
                                    // shift differ. A change to the charge number alone does not
                                    // trigger it.
                                    if (upsert.RegularHours != existing.RegularHours
                                        || upsert.OvertimeHours != existing.OvertimeHours
                                        || upsert.TaskId != existing.TaskId
                                        || upsert.Shift != existing.Shift
                                    )
                                    {
                                        await _unitOfWork.Repository<TimesheetRecord>().Update(upsert);

                                        success.Add(upsert);
                                    }
                                    else
                                    {
                                        // Unchanged records still count as successes, so the
                                        // response lists every permitted record, whether or not it
                                        // was written.
                                        success.Add(upsert);
                                    }
                                }
                            }
                        }
                    }
                }

                // Save is called once, after all records are processed. An exception earlier in
                // the loop skips it, so no later save call happens.
                await _unitOfWork.Save(cancellationToken);

                return ServiceResponse<IEnumerable<TimesheetRecord>>.Success(success);
            }
            catch (Exception e)
            {
                // Every exception, including lookups that find nothing, becomes a failure response
                // instead of propagating to the caller.
                return ServiceResponse<IEnumerable<TimesheetRecord>>.Failure(e);
            }
        }

        /// <summary>
        /// Returns true only when a timesheet with this Id has the given user as owner. A null
        /// timesheetId matches no row and yields false.
        /// </summary>
        private Task<bool> IsTimesheetOwnedBy(int? timesheetId, PELSATRA.Nucleus.Data.Models.User owner)
        {
            return _unitOfWork.Repository<Timesheet>().Entities.AsNoTracking()
                .AnyAsync(t => t.Id == timesheetId && t.OwnerId == owner.Id);
        }
    }
}
