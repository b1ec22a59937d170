/*
 * Stores a batch of timesheet record inputs, keeping only those whose task leads to a project that
 * the template rule shows and that the user may edit. For each input it loads the stored record by
 * id, the task, and, for work order tasks, the work order, its parent batch request and the
 * project with its template and labor charge number. New records are mapped and inserted. Existing
 * ones are remapped only when hours, task or shift changed. One save covers the whole batch, after
 * which each kept record is turned into a view model, and any exception becomes a failure
 * response.
 */
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Features.Procurement.Projects;
using PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Commands;

/// <summary>
/// Handles the mass upsert of <see cref="TimesheetRecord"/>s from their inputs (what
/// <see cref="Services.ModelService.TimesheetRecordService.ITimesheetRecordService.UpsertRange"/> sends), by the rules of
/// <see cref="OldUpsertRangeHandler"/>: only the records the user is permitted to modify are stored, each charged to
/// the job's redirect number when the job is billed at a fixed price, else to the project's labor number.
/// </summary>
internal class UpsertRangeHandler : UpsertRangeCommandHandler<TimesheetRecord, TimesheetRecordInput, TimesheetRecordViewModel>
{
    public UpsertRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor, IZipper zipper, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public override async Task<IServiceResponse<IEnumerable<TimesheetRecordViewModel>>> Handle(UpsertRangeCommand<TimesheetRecordInput, TimesheetRecordViewModel> command, CancellationToken cancellationToken)
    {
        try
        {
            // With no HTTP context or user, this throws PermissionsException, which the catch
            // below turns into a failure response.
            ClaimsPrincipal user = _accessor.HttpContext?.User ?? throw new PermissionsException();
            User? currentUser = await user.GetCurrentUserFromUnitOfWork(_unitOfWork);
            List<TimesheetRecord> success = new();

            // Each input costs several separate queries, and inputs that fail a check are dropped
            // silently rather than failing the batch.
            foreach (TimesheetRecordInput upsert in command.Upserts)
            {
                TimesheetRecord? existing = await _unitOfWork.Repository<TimesheetRecord>().Entities.FirstOrDefaultAsync(e => e.Id == upsert.Id, cancellationToken);
                BaseTask? task = await _unitOfWork.Repository<BaseTask>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == upsert.TaskId, cancellationToken);
                WorkOrderTask? workOrderTask = task as WorkOrderTask;
                WorkOrder? parentWorkOrder = workOrderTask == null
                    ? null
                    : await _unitOfWork.Repository<WorkOrder>().Entities.AsNoTracking().FirstAsync(wo => wo.Id == workOrderTask.WorkOrderId, cancellationToken);
                // The batch request is looked up only when the work order has a ParentId. Plain
                // tasks and top-level work orders get null here, and so fall back to the project's
                // labor charge number.
                BatchRequest? parentRequest = parentWorkOrder?.ParentId == null
                    ? null
                    : await _unitOfWork.Repository<BatchRequest>().Entities.AsNoTracking().FirstOrDefaultAsync(wr => wr.Id == parentWorkOrder.ParentId, cancellationToken);

                Project? project = task == null
                    ? null
                    : await _unitOfWork.Repository<Project>().Entities.AsNoTracking().Include(e => e.ProjectTemplate).Include(e => e.LaborChargeNumber).FirstOrDefaultAsync(e => e.Id == task.ProjectId, cancellationToken);
                // An unknown task id, or a task whose project is missing, leaves no project, and
                // the input is skipped and left out of the response.
                if (project == null)
                {
                    continue;
                }

                // The project's company type picks which pair of permissions applies: one lets the
                // user edit any hours, the other only hours on their own timesheets.
                Permissions hourPerm = ProjectUtilities.IsSiemensProject(project.CompanyType) ? Permissions.CanModifyHoursSiemensProjects : Permissions.CanModifyHoursViableProjects;
                Permissions hourPermOwn = ProjectUtilities.IsSiemensProject(project.CompanyType) ? Permissions.CanModifyOwnHoursSiemensProjects : Permissions.CanModifyOwnHoursViableProjects;

                //if you can't edit anything then skip it
                if (!TimesheetTaskUtilities.CanShowTask(project.ProjectTemplate, project)
                    || !(user.HasPermission(hourPerm)
                         || (user.HasPermission(hourPermOwn)
                             && await IsTimesheetOwnedBy(upsert.TimesheetId, currentUser)
                             && (existing == null || await IsTimesheetOwnedBy(existing.TimesheetId, currentUser)))))
                {
                    // With only the own-hours permission, both the target timesheet and, for an
                    // existing record, its current timesheet must belong to the user, so a record
                    // can't be moved into or out of someone else's timesheet.
                    continue;
                }

                if (existing == null)
                {
                    var record = _mapper.Map<TimesheetRecord>(upsert);
                    // The input's id matched no stored record, so it is cleared here rather than
                    // reused for the insert.
                    record.Id = 0;
                    record.ChargeNumber = ChargeNumber(parentRequest, project);
                    await _unitOfWork.Repository<TimesheetRecord>().Insert(record);
                    success.Add(record);
                }
                else
                {
                    // An unchanged record is still added to the response, but its charge number is
                    // recomputed only when one of these four values differs.
                    if (upsert.RegularHours != existing.RegularHours
                        || upsert.OvertimeHours != existing.OvertimeHours
                        || upsert.TaskId != existing.TaskId
                        || upsert.Shift != existing.Shift)
                    {
                        _mapper.Map(upsert, existing);
                        existing.ChargeNumber = ChargeNumber(parentRequest, project);
                    }

                    success.Add(existing);
                }
            }

            await _unitOfWork.Save(cancellationToken);

            var responses = new List<TimesheetRecordViewModel>();
            foreach (var record in success)
            {
                // This runs after the save, so inserted records are mapped with the ids the store
                // gave them.
                responses.Add(await ToResponse<TimesheetRecordViewModel>(record, cancellationToken));
            }

            return ServiceResponse<IEnumerable<TimesheetRecordViewModel>>.Success(responses);
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TimesheetRecordViewModel>>.Failure(e);
        }
    }

    /// <summary>
    /// A task under a batch request billed at a fixed price is charged to that request's
    /// RedirectChargeNumber. Anything else, including a task with no work order, is charged to the
    /// project's labor charge number name.
    /// </summary>
    private static string ChargeNumber(BatchRequest? parentRequest, Project project) =>
        parentRequest?.BillingType == BillingType.Fixed ? parentRequest.RedirectChargeNumber : project.LaborChargeNumber.Name;

    /// <summary>
    /// A null timesheet id matches no row, so the check comes out false and an own-hours user is
    /// refused.
    /// </summary>
    private Task<bool> IsTimesheetOwnedBy(int? timesheetId, User? owner)
    {
        return _unitOfWork.Repository<Timesheet>().Entities.AsNoTracking()
            .AnyAsync(t => t.Id == timesheetId && t.OwnerId == owner!.Id);
    }
}
