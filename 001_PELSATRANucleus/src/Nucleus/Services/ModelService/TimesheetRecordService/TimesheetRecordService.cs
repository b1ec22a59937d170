/*
 * Adds range delete and upsert operations for timesheet records, each sending one generic MediatR
 * command. The two variants differ only in how they type the data.
 */
using MediatR;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;

namespace PELSATRA.Nucleus.Services.ModelService.TimesheetRecordService;

internal class TimesheetRecordService : ModelService<TimesheetRecord>, ITimesheetRecordService
{
    public TimesheetRecordService(IMediator mediator) : base(mediator)
    { }

    /// <summary>
    /// Deletes the records with these ids in one command, with the results typed as view models.
    /// </summary>
    public async ValueTask<IServiceResponse<IEnumerable<TimesheetRecordViewModel>>> DeleteRange(IModelRequest<IEnumerable<int>> request)
    {
        return await _mediator.Send(new DeleteRangeCommand<TimesheetRecordViewModel>(request.Value));
    }

    /// <summary>
    /// Sends the same delete-range command, but typed on the entity, so the response carries
    /// TimesheetRecord entities instead of view models.
    /// </summary>
    public async ValueTask<IServiceResponse<IEnumerable<TimesheetRecord>>> OldDeleteRange(IModelRequest<IEnumerable<int>> request)
    {
        return await _mediator.Send(new DeleteRangeCommand<TimesheetRecord>(request.Value));
    }

    public async ValueTask<IServiceResponse<IEnumerable<TimesheetRecordViewModel>>> UpsertRange(IModelRequest<IEnumerable<TimesheetRecordInput>> request)
    {
        // Takes input DTOs and returns view models, so the command handler does the mapping in
        // both directions.
        return await _mediator.Send(new UpsertRangeCommand<TimesheetRecordInput, TimesheetRecordViewModel>(request.Value));
    }

    public async ValueTask<IServiceResponse<IEnumerable<TimesheetRecord>>> OldUpsertRange(IModelRequest<IEnumerable<TimesheetRecord>> request)
    {
        // Entities are used here as both the input and the output type, so no DTO or view model is
        // involved.
        return await _mediator.Send(new UpsertRangeCommand<TimesheetRecord, TimesheetRecord>(request.Value));
    }
}
