/*
 * Returns one visible project by id as the raw Project entity, with no view-model mapping. It
 * applies the same CanUserViewProject filter before matching the id. With no match, the Success
 * response carries null, and a missing user throws.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Queries;

class OldGetByIdHandler : GetByIdQueryHandler<Project, Project>
{
    private readonly IHttpContextAccessor _accessor;
    public OldGetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<Project>> Handle(GetByIdQuery<Project> request, CancellationToken cancellationToken)
    {
        // HttpContext is null-checked here, so outside a request the user is null and the handler
        // throws.
        ClaimsPrincipal? user = _accessor.HttpContext?.User;

        if (user is null)
        {
            throw new Exception("User is null");
        }

        return ServiceResponse<Project>.Success(_unitOfWork.Repository<Project>().Entities.Where(ProjectUtilities.CanUserViewProject(user)).FirstOrDefault(p => p.Id == request.Id));
    }
}
