using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypeStatues.Queries;

/// <summary>
/// <para>
/// Contains the logic to handle <see cref="GetByIdQuery{T}"/>
/// for the entity <see cref="WorkRequestTypeStatus"/>.
/// </para>
/// <para>
/// In other words, handles requests for single resources.
/// It will return a <see cref="ServiceResponse{T}"/> payload that
/// contains an object of its view model type, <see cref="WorkRequestTypeStatusViewModel"/>.
/// In this case, user can only get the basic fields including Id, DisplayName, Color, and Index.,
/// </para>
/// </summary>
internal class GetByIdHandler : GetByIdQueryHandler<WorkRequestTypeStatus, WorkRequestTypeStatusViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService)
        : base(unitOfWork, mapper) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override async Task<IServiceResponse<WorkRequestTypeStatusViewModel>> Handle(GetByIdQuery<WorkRequestTypeStatusViewModel> request, CancellationToken cancellationToken) {
        try {
            var item = (await _taskingTypeService.GetWorkRequestTypeStatuses()).FirstOrDefault(s => s.Id == request.Id);
            return ServiceResponse<WorkRequestTypeStatusViewModel>.Success(_mapper.Map<WorkRequestTypeStatusViewModel>(item));
        }
        catch (Exception e) {
            return ServiceResponse<WorkRequestTypeStatusViewModel>.Failure(e);
        }
    }
}
