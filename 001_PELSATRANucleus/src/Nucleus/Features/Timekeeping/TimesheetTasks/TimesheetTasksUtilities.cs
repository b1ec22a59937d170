/*
 * Decides whether a timesheet task may be shown, based on its template and project.
 */
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetTasks;

internal static class TimesheetTaskUtilities
{
    /// <summary>
    /// Example: template Id 5 and project ProjectTemplateId 5 gives true; otherwise an empty
    /// template CompanyType or matching company types gives true. A null template or project gives
    /// false.
    /// </summary>
    public static bool CanShowTask(ProjectTemplate? template, Project? project)
    {
        if (template is not null && project is not null)
        {
            if (template.Id == project.ProjectTemplateId)
                return true;
            if (string.IsNullOrEmpty(template.CompanyType) || template.CompanyType == project.CompanyType)
                return true;
        }
        return false;
    }
}
