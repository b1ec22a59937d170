using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Utilities;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypeStatues.Commands;

/// <summary>
/// <para>
/// Contains the logic implementation for the <see cref="DeleteCommand{T}"/>
/// request and the entity of type <see cref="WorkRequestTypeStatus"/>.
/// </para>
/// <para>
/// In other words, handles DELETE requests that have the Test payload.
/// It will return a <see cref="ServiceResponse{T}"/>
/// payload that contains an object of its view model, <see cref="WorkRequestTypeStatusViewModel"/>
/// of the deleted row.
/// </para>
/// </summary>
internal class DeleteHandler : DeleteCommandHandler<WorkRequestTypeStatus, WorkRequestTypeStatusViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public DeleteHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override async Task<IServiceResponse<WorkRequestTypeStatusViewModel>> Handle(DeleteCommand<WorkRequestTypeStatusViewModel> request, CancellationToken cancellationToken) {
        try {
            var statuses = await _taskingTypeService.GetWorkRequestTypeStatuses();
            // The row is looked up before deletion so its data can still be returned. When no
            // status has that Id, entity is null and the delete call is still made.
            var entity = statuses.FirstOrDefault(x => x.Id == request.Id);
            await _taskingTypeService.DeleteWorkRequestTypeStatus(request.Id);
            // The view model shows the row as read before the delete, not any state after it.
            return ServiceResponse<WorkRequestTypeStatusViewModel>.Deleted<WorkRequestTypeStatus>(_mapper.Map<WorkRequestTypeStatusViewModel>(entity));
        }
        catch (Exception e) {
            // Failures from the lookup or the delete become a failure response rather than an
            // exception.
            return ServiceResponse<WorkRequestTypeStatusViewModel>.Failure(e);
        }
    }
}
