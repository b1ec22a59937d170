/*
 * Lists timesheet tasks as view models, keeping only those whose project template and project pass
 * TimesheetTaskUtilities.CanShowTask. Any exception is returned as a failure response instead of
 * being thrown.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks.Queries;

internal class GetAllHandler : GetAllQueryHandler<TimesheetTask, TimesheetTaskViewModel>
{
    public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    { }

    public override async Task<IServiceResponse<IEnumerable<TimesheetTaskViewModel>>> Handle(GetAllQuery<TimesheetTaskViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            // All tasks and both navigations are loaded into memory first, because CanShowTask is
            // a plain C# method applied by the in-memory Where; AsQueryable then lets ProjectTo
            // map the filtered list.
            var timesheetTasks = (await _unitOfWork.Repository<TimesheetTask>().Entities.Include(t => t.ProjectTemplate).Include(t => t.Project).ToListAsync()).Where(t => TimesheetTaskUtilities.CanShowTask(t.ProjectTemplate, t.Project)).AsQueryable().ProjectTo<TimesheetTaskViewModel>(_mapper.ConfigurationProvider).ToList();
            return ServiceResponse<IEnumerable<TimesheetTaskViewModel>>.Success(timesheetTasks);
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TimesheetTaskViewModel>>.Failure(e);
        }
    }
}
