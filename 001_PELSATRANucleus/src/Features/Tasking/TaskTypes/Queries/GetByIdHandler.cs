using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.TaskTypes.Queries;

/// <summary>
/// <para>
/// Contains the logic to handle <see cref="GetByIdQuery{T}"/>
/// for the entity <see cref="WorkTaskType"/>.
/// </para>
/// <para>
/// In other words, handles requests for single resources.
/// It will return a <see cref="ServiceResponse{T}"/> payload that
/// contains an object of its view model type, <see cref="WorkTaskTypeViewModel"/>.
/// In this case, user can only get the basic fields including Id, Value, Label and AditionalData.,
/// </para>
/// </summary>
internal class GetByIdHandler : GetByIdQueryHandler<WorkTaskType, WorkTaskTypeViewModel> {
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
    public override async Task<IServiceResponse<WorkTaskTypeViewModel>> Handle(GetByIdQuery<WorkTaskTypeViewModel> Task, CancellationToken cancellationToken) {
        try {
            var item = await _taskingTypeService.GetType<WorkTaskType>(Task.Id);
            return ServiceResponse<WorkTaskTypeViewModel>.Success(_mapper.Map<WorkTaskTypeViewModel>(item));
        }
        catch (Exception e) {
            return ServiceResponse<WorkTaskTypeViewModel>.Failure(e);
        }
    }
}
