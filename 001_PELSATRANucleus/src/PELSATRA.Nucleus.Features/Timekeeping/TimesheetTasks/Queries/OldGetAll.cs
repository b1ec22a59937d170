/*
 * Loads every timesheet task with its project template, its project and the project's status. It
 * returns, as entity objects rather than view models, the tasks that
 * TimesheetTaskUtilities.CanShowTask accepts.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks.Queries;

internal class OldGetAllHandler : GetAllQueryHandler<TimesheetTask, TimesheetTask>
{
    public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async override Task<IServiceResponse<IEnumerable<TimesheetTask?>>> Handle(
        GetAllQuery<TimesheetTask> request, CancellationToken cancellationToken)
    {
        try
        {
            // The await finishes the database query before Where runs, so CanShowTask filters the
            // loaded entities in memory. ToList then materialises that filtered result.
            return ServiceResponse<IEnumerable<TimesheetTask?>>.Success(
                (await _unitOfWork.Repository<TimesheetTask>().Entities
                    .Include(e => e.ProjectTemplate)
                    .Include(e => e.Project).ThenInclude(e => e!.Status)
                    .ToListAsync()).Where(t => TimesheetTaskUtilities.CanShowTask(t.ProjectTemplate, t.Project))
                .ToList());
        }
        catch (Exception ex)
        {
            // Any exception from the query or the filter becomes a failure response.
            return ServiceResponse<IEnumerable<TimesheetTask?>>.Failure(ex);
        }
    }
}
