/*
 * Returns one project record by id, but only if the current user may view it. It resolves the user
 * the same way the list handler does, loads the record, and applies the same Task and
 * CanViewProjectRecord checks, so a single fetch and the list agree on what is visible. Exceptions
 * are turned into Failure responses.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.ProjectRecords.Queries;

class GetByIdHandler : GetByIdQueryHandler<ProjectRecord, ProjectRecordViewModel>
{
    private readonly IHttpContextAccessor _accessor;

    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<ProjectRecordViewModel>> Handle(GetByIdQuery<ProjectRecordViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            ClaimsPrincipal? claimsPrincipal = _accessor.HttpContext.User;
            User? user = await claimsPrincipal.GetCurrentUserFromUnitOfWork(_unitOfWork);
            var thisRecord = await _unitOfWork.Repository<ProjectRecord>().GetById(request.Id, true);

            // The null-conditional covers both a missing record and one without a Task. Both
            // cases, and a denied view below, return the same Failure with an empty message, so
            // callers cannot tell not-found from forbidden.
            if (thisRecord?.Task is null)
            {
                return ServiceResponse<ProjectRecordViewModel>.Failure(null, string.Empty);
            }

            if (ProjectRecordUtilities.CanViewProjectRecord(thisRecord, user, claimsPrincipal))
            {
                return ServiceResponse<ProjectRecordViewModel>.Success(_mapper.Map<ProjectRecordViewModel>(thisRecord));
            }

            return ServiceResponse<ProjectRecordViewModel>.Failure(null, string.Empty);
        }
        catch (Exception ex)
        {
            return ServiceResponse<ProjectRecordViewModel>.Failure(ex);
        }
    }
}
