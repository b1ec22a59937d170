/*
 * Returns one page of timesheet tasks as view models, keeping only the tasks that
 * TimesheetTaskUtilities.CanShowTask accepts for their project template and project.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks.Queries;

internal class GetWithPaginationHandler : GetWithPaginationQueryHandler<TimesheetTask, TimesheetTaskViewModel>
{
    public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async override Task<IServiceResponse<IEnumerable<TimesheetTaskViewModel>>> Handle(
        GetWithPaginationQuery<TimesheetTaskViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            // ToList loads every task, with its template and project, into memory. The CanShowTask
            // filter then runs there as ordinary code. AsQueryable lets ProjectTo and
            // ToPaginatedList work on that filtered list, and a null PageSize is passed on as 0.
            return ServiceResponse<IEnumerable<TimesheetTaskViewModel>>.Success(
                _unitOfWork.Repository<TimesheetTask>().Entities.Include(t => t.ProjectTemplate).Include(t => t.Project).ToList()
                    .Where(t => TimesheetTaskUtilities.CanShowTask(t.ProjectTemplate, t.Project)).AsQueryable()
                    .ProjectTo<TimesheetTaskViewModel>(_mapper.ConfigurationProvider).ToPaginatedList(request.CurrentPage,
                        request.PageSize.GetValueOrDefault()));
        }
        catch (Exception ex)
        {
            // Any exception from loading, filtering or mapping comes back as a failure response,
            // so the caller never gets the exception itself.
            return ServiceResponse<IEnumerable<TimesheetTaskViewModel>>.Failure(ex);
        }
    }
}
