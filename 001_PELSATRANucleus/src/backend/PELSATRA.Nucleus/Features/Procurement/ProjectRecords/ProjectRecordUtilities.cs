/*
 * Decides whether a user may see a project record, and fills in each record's labor and overtime
 * rates from the labor rate table using the date of the record's timesheet. The batch overload
 * loads every labor rate once, without change tracking, and matches each record against that list
 * in memory. The single-record overload just wraps the record in a list and calls the batch
 * overload.
 */
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Constants;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.ProjectRecords;

public static class ProjectRecordUtilities
{
    /// <summary>
    /// Grants access if the user manages or leads engineering on the project behind the record's
    /// task, or holds the view permission for that project's company type; a record whose task or
    /// project is null matches none of these checks and gets false.
    /// </summary>
    internal static bool CanViewProjectRecord(this ProjectRecord record, User user, ClaimsPrincipal claimsPrincipal)
    {
        // Permissions:
        //  1 - is project manager
        //  2 - is engineering lead
        //  3 - can view all viable projects
        //  4 - can view all siemens projects
        if (user.Id == record.Task?.Project?.ProjectManagerId
            || user.Id == record.Task?.Project?.EngineeringLeadId
            || (record.Task?.Project?.CompanyType == "Siemens" && claimsPrincipal.HasPermission(Permissions.CanViewSiemensProjectRecords))
            || (record.Task?.Project?.CompanyType == ProjectConstants.Viable && claimsPrincipal.HasPermission(Permissions.CanViewViableProjectRecords)))
        {
            return true;
        }

        return false;
    }

    internal static void PopulateProjectRecordLaborRate(IUnitOfWork unitOfWork, ProjectRecord projectRecord)
    {
        PopulateProjectRecordLaborRate(unitOfWork, new List<ProjectRecord> { projectRecord });
    }

    internal static void PopulateProjectRecordLaborRate(IUnitOfWork unitOfWork, IEnumerable<ProjectRecord> projectRecords)
    {
        // Loading the rates once means a batch of records costs one query instead of one per
        // record.
        var laborRates = unitOfWork.Repository<LaborRate>().Entities.AsNoTracking().ToList();

        foreach (var projectRecord in projectRecords)
        {
            PopulateProjectRecordLaborRate(projectRecord, laborRates);
        }
    }

    private static void PopulateProjectRecordLaborRate(ProjectRecord projectRecord, IEnumerable<LaborRate> laborRates)
    {
        // Both ends of the range are inclusive, so a rate whose EndDate equals the timesheet date
        // still applies; if ranges overlap, the first rate in query order wins. TimesheetRecord is
        // dereferenced here, so it must be loaded.
        var laborRateForDay = laborRates.FirstOrDefault(l => l.StartDate <= projectRecord.TimesheetRecord.Date && l.EndDate >= projectRecord.TimesheetRecord.Date);

        if (laborRateForDay == null)
        {
            // With no matching rate, the record keeps whatever LaborRate and LaborOvertimeRate it
            // already had.
            return;
        }

        projectRecord.LaborRate = laborRateForDay.Rate;
        projectRecord.LaborOvertimeRate = laborRateForDay.OvertimeRate;
    }
}
