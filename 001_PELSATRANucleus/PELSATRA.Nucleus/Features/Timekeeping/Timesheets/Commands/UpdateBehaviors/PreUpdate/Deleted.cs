namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate;

/// <summary>
/// The rule of the old timesheet update (<see cref="Procurement.Timesheets.Commands.UpdateBehaviors.PreUpdate.OldDeleted"/>)
/// on the update the routes send: a timesheet is never deleted by marking it so.
/// </summary>
internal class Deleted : UpdatePreProcessor<Timesheet, TimesheetUpdateInput, TimesheetViewModel>
{
    public Deleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override ValueTask ShouldUpdate(ClaimsPrincipal user, TimesheetUpdateInput request, Timesheet oldItem, User currentUser)
    {
        if (request.IsDeleted == true)
        {
            throw new Exception("Cannot delete a timesheet");
        }

        return ValueTask.CompletedTask;
    }
}
