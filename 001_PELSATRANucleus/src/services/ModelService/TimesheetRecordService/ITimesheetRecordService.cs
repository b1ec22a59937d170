/*
 * Bulk delete and upsert for timesheet records, in two forms. DeleteRange and UpsertRange return
 * view models and take ids or TimesheetRecordInput. The Old-prefixed pair returns TimesheetRecord
 * entities, and OldUpsertRange also takes entities directly.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Services.ModelService.TimesheetRecordService;

public interface ITimesheetRecordService : IModelService<TimesheetRecord>
{
    /// <summary>
    /// Every call in this interface takes an IModelRequest, unlike the IServiceRequest used by the
    /// invoice and order item services.
    /// </summary>
    ValueTask<IServiceResponse<IEnumerable<TimesheetRecordViewModel>>> DeleteRange(IModelRequest<IEnumerable<int>> request);
    ValueTask<IServiceResponse<IEnumerable<TimesheetRecord>>> OldDeleteRange(IModelRequest<IEnumerable<int>> request);
    ValueTask<IServiceResponse<IEnumerable<TimesheetRecordViewModel>>> UpsertRange(IModelRequest<IEnumerable<TimesheetRecordInput>> request);
    ValueTask<IServiceResponse<IEnumerable<TimesheetRecord>>> OldUpsertRange(IModelRequest<IEnumerable<TimesheetRecord>> request);
}
