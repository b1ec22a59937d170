/*
 * Before an update, checks that the caller holds the modify permission matching the project's
 * company type, and throws PermissionsException otherwise. Only the permission check is
 * overridden; ShouldUpdate keeps the base processor's behaviour.
 */
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Command.UpdateBehaviors.PreUpdate;

class CanModify : UpdatePreProcessor<Project, ProjectInput, ProjectViewModel>
{
    public CanModify(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, ProjectInput request)
    {
        // An unknown CompanyType makes IsSiemensProject throw a plain Exception, so such a request
        // never reaches the permission lookup.
        Permissions requiredPermission = ProjectUtilities.IsSiemensProject(request.CompanyType)
            ? Permissions.CanModifySiemensProjects : Permissions.CanModifyViableProjects;
        if(!user.HasPermission(requiredPermission))
        {
            throw new PermissionsException(requiredPermission);
        }

        return ValueTask.CompletedTask;
    }
}
