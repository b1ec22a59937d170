/*
 * Fetches one timesheet task by Id, together with its template, project and project status. It
 * answers NotFound both when no row has that Id and when CanShowTask rejects the task, so the
 * caller cannot tell a hidden task from a missing one.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks.Queries;

internal class OldGetByIdHandler : GetByIdQueryHandler<TimesheetTask, TimesheetTask>
{
    public OldGetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async override Task<IServiceResponse<TimesheetTask?>> Handle(GetByIdQuery<TimesheetTask?> request,
        CancellationToken cancellationToken)
    {
        try
        {
            // FirstOrDefaultAsync yields null when no row matches request.Id, and the next check
            // handles that case.
            var entity = await _unitOfWork.Repository<TimesheetTask?>().Entities
                .Include(e => e!.ProjectTemplate)
                .Include(e => e!.Project)
                .ThenInclude(e => e!.Status)
                .Where(e => e!.Id == request.Id)
                .FirstOrDefaultAsync();

            // The null test comes first, and the || stops there, so CanShowTask is only called on
            // a loaded entity.
            if (entity is null || !TimesheetTaskUtilities.CanShowTask(entity.ProjectTemplate, entity.Project))
            {
                return ServiceResponse<TimesheetTask?>.NotFound<TimesheetTask>();
            }

            // The loaded entity goes through the mapper into a TimesheetTask before it is
            // returned.
            return ServiceResponse<TimesheetTask?>.Success(_mapper.Map<TimesheetTask>(entity));
        }
        catch (Exception ex)
        {
            // Any exception from the query or the mapping becomes a failure response.
            return ServiceResponse<TimesheetTask?>.Failure(ex);
        }
    }
}
