/*
 * Returns the project records the current user may view, wrapped in a service response. It reads
 * the user from the HTTP context, resolves the matching User through the unit of work, loads every
 * ProjectRecord, and filters each one in memory with ProjectRecordUtilities.CanViewProjectRecord.
 * Records that pass are mapped to view models. Any exception along the way becomes a Failure
 * response rather than propagating.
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

class GetAllHandler : GetAllQueryHandler<ProjectRecord, ProjectRecordViewModel>
{
    private readonly IHttpContextAccessor _accessor;

    public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<IEnumerable<ProjectRecordViewModel>>> Handle(GetAllQuery<ProjectRecordViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            ClaimsPrincipal? claimsPrincipal = _accessor.HttpContext.User;
            User? user = await claimsPrincipal.GetCurrentUserFromUnitOfWork(_unitOfWork);
            List<ProjectRecordViewModel> recordsToReturn = new();
            // Every record is loaded before visibility is decided, so the cost grows with the
            // whole table rather than with the visible subset.
            var records = await _unitOfWork.Repository<ProjectRecord>().GetAll(true);

            foreach (ProjectRecord? record in records)
            {
                // Records with no Task are dropped before the view check runs, so they are never
                // returned to anyone.
                if (record.Task is null)
                {
                    continue;
                }

                if (ProjectRecordUtilities.CanViewProjectRecord(record, user, claimsPrincipal))
                {
                    recordsToReturn.Add(_mapper.Map<ProjectRecordViewModel>(record));
                }
            }

            return ServiceResponse<IEnumerable<ProjectRecordViewModel>>.Success(recordsToReturn);
        }
        catch (Exception ex)
        {
            return ServiceResponse<IEnumerable<ProjectRecordViewModel>>.Failure(ex);
        }
    }
}
