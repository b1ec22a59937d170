/*
 * Lists the projects the current user may see. The rule from ProjectUtilities.CanUserViewProject
 * is applied inside the database query, so hidden projects are never loaded, and the results are
 * mapped to view models. A missing user throws instead of returning a Failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System.Security.Claims;
using System.Transactions;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Queries;

class GetAllHandler : GetAllQueryHandler<Project, ProjectViewModel>
{
    private readonly IHttpContextAccessor _accessor;

    public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<IEnumerable<ProjectViewModel>>> Handle(GetAllQuery<ProjectViewModel> request, CancellationToken cancellationToken)
    {
        ClaimsPrincipal? user = _accessor.HttpContext.User;

        if (user is null)
        {
            throw new Exception("User is null");
        }

        // Where is applied before ToListAsync, so Entity Framework filters in the database rather
        // than in memory.
        var projects = await _unitOfWork.Repository<Project>().Entities.Where(ProjectUtilities.CanUserViewProject(user)).ToListAsync();
        return ServiceResponse<IEnumerable<ProjectViewModel>>.Success(_mapper.Map<IEnumerable<ProjectViewModel>>(projects));
    }
}
