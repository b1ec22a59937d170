/*
 * Answers the generic get-all query for work order tasks by loading every task from the unit of
 * work's repository, with its assignees, status, project and work order loaded in the same query,
 * and returning the list in a success response. It will not run unless the current HTTP request
 * has a user.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MediatR;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Queries;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Queries;

class OldGetAllHandler : GetAllQueryHandler<WorkOrderTask, WorkOrderTask>
{
    private readonly IHttpContextAccessor _accessor;
    
    public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor httpContextAccessor) : base(unitOfWork, mapper)
    {
        _accessor = httpContextAccessor;
    }

    public override async Task<IServiceResponse<IEnumerable<WorkOrderTask>>> Handle(GetAllQuery<WorkOrderTask> request, CancellationToken cancellationToken)
    {
        // A missing HTTP context or user ends the call with an exception, not a failure response,
        // and the database is never queried.
        if (_accessor.HttpContext?.User == null) throw new Exception("User is null");

        var queryableResults = await _unitOfWork.Repository<WorkOrderTask>().Entities
            .Include(e => e.Assignees)
            .Include(e => e.Status)
            .Include(e => e.Project)
            .Include(e => e.WorkOrder)
            .ToListAsync();
        // The entities are returned as loaded, without mapping to another type.
        return ServiceResponse<IEnumerable<WorkOrderTask>>.Success(queryableResults);
        
    }
}
