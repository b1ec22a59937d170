/*
 * Guards project updates that move a project into a closed state. Only a change from a status
 * other than Cancelled or Completed to Cancelled or Completed is checked. That change needs the
 * deactivate permission for the project's company type, and the caller must be the stored project
 * manager or engineering lead. Any other update passes untouched.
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

class CanDeactivate : UpdatePreProcessor<Project, ProjectInput, ProjectViewModel>
{
    public CanDeactivate(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override ValueTask CheckPermissions(ClaimsPrincipal user, ProjectInput request)
    {
        // The permission is picked from the company type in the request. IsSiemensProject throws
        // for unknown types, so such a request fails here before any permission is tested.
        Permissions requiredPermission = ProjectUtilities.IsSiemensProject(request.CompanyType)
            ? Permissions.CanDeactivateSiemensProjects : Permissions.CanDeactivateViableProjects;
        if(!user.HasPermission(requiredPermission))
        {
            throw new PermissionsException(requiredPermission);
        }

        return ValueTask.CompletedTask;
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, ProjectInput request, Project oldItem, User currentUser)
    {
        if (oldItem.StatusId != ProjectStatus.Cancelled && oldItem.StatusId != ProjectStatus.Completed)
        {
            if (request.StatusId == ProjectStatus.Cancelled || request.StatusId == ProjectStatus.Completed)
            {
                await CheckPermissions(user, request);

                // The ids are compared against the stored item, so naming oneself manager in the
                // same request does not satisfy this check.
                if (currentUser.Id != oldItem.ProjectManagerId && currentUser.Id != oldItem.EngineeringLeadId)
                {
                    throw new PermissionsException("Only project managers or engineering leads can update a " + nameof(Project).ToLower());
                }
            }
        }
    }
}
