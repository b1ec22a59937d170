/*
 * Fetches one project by id, limited to projects the current user may see, and maps it to a view
 * model. The visibility filter is applied before the id match, so a project the user cannot see is
 * treated the same as one that does not exist.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Queries;

class GetByIdHandler : GetByIdQueryHandler<Project, ProjectViewModel>
{
    private readonly IHttpContextAccessor _accessor;
    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<ProjectViewModel>> Handle(GetByIdQuery<ProjectViewModel> request, CancellationToken cancellationToken)
    {
        ClaimsPrincipal? user = _accessor.HttpContext?.User;

        if (user is null)
        {
            throw new Exception("User is null");
        }

        // The query runs synchronously through FirstOrDefault. With no match, null is passed to
        // the mapper and its result is still returned through Success.
        var project = _unitOfWork.Repository<Project>().Entities.Where(ProjectUtilities.CanUserViewProject(user)).FirstOrDefault(p => p.Id == request.Id);

        return ServiceResponse<ProjectViewModel>.Success(_mapper.Map<ProjectViewModel>(project));
    }
}
