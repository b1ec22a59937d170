/*
 * Fetches one timesheet task by id, untracked and with its project template and project loaded,
 * and returns it as a view model only when TimesheetTaskUtilities.CanShowTask accepts it.
 * Exceptions become a failure response.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks.Queries;

internal class GetByIdHandler : GetByIdQueryHandler<TimesheetTask, TimesheetTaskViewModel>
{
    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    { }

    public override async Task<IServiceResponse<TimesheetTaskViewModel>> Handle(GetByIdQuery<TimesheetTaskViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            TimesheetTask? timesheetTask = await _unitOfWork.Repository<TimesheetTask>().Entities.Include(t => t.ProjectTemplate).Include(t => t.Project).AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.Id);
            // A missing task and a task that CanShowTask rejects both fall through to the same
            // NotFound response, so callers cannot tell the two apart.
            if (timesheetTask is not null && TimesheetTaskUtilities.CanShowTask(timesheetTask.ProjectTemplate, timesheetTask.Project))
                return ServiceResponse<TimesheetTaskViewModel>.Success(_mapper.Map<TimesheetTaskViewModel>(timesheetTask));
            return ServiceResponse<TimesheetTaskViewModel>.NotFound<TimesheetTask>();
        }
        catch (Exception e)
        {
            return ServiceResponse<TimesheetTaskViewModel>.Failure(e);
        }
    }
}
