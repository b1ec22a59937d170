/*
 * Shared project rules for visibility and company-type classification, used by the project query
 * handlers and the update checks.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Constants;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Linq.Expressions;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Projects;

public static class ProjectUtilities
{
    /// <summary>
    /// Returns an expression for LINQ queries to use in filtering projects that the user is permitted to see.<br/>
    /// Example usage: <code>_unitOfWork.Repository.Entities.Where(CanUserViewProject(user))</code>
    /// </summary>
    internal static Expression<Func<Project, bool>> CanUserViewProject(ClaimsPrincipal user)
    {
        // Both role checks run once here, outside the lambda, so the expression captures two
        // booleans and the database query only compares CompanyType. A user in the first role sees
        // both company types; a user only in the second sees just the literal type; anyone else
        // sees none, as do projects of any other type.
        bool isViableEmployee = user.HasAllPermissions(Roles.ViableEmployee);
        bool isSiemensEmployee = user.HasAllPermissions(Roles.SiemensEmployee);
        return project => (project.CompanyType == ProjectConstants.Viable && isViableEmployee) ||
            (project.CompanyType == "Siemens" && (isSiemensEmployee || isViableEmployee));
    }

    internal static bool IsSiemensProject(string projectType)
    {
        return projectType switch
        {
            ProjectConstants.Viable => false,
            "Siemens" => true,
            _ => throw new Exception("Unsupported project type: (" + projectType + ") submitted.")
        };
    }
}
