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

namespace PELSATRA.Nucleus.Features.Tasking.WorkTaskTypes.Commands;

/// <summary>
/// <para>
/// Contains the logic implementation for the <see cref="DeleteCommand{T}"/>
/// request and the entity of type <see cref="WorkTaskType"/>.
/// </para>
/// <para>
/// In other words, handles DELETE requests that have the Test payload.
/// It will return a <see cref="ServiceResponse{T}"/>
/// payload that contains an object of its view model, <see cref="WorkTaskTypeViewModel"/>
/// of the deleted row.
/// </para>
/// </summary>
internal class DeleteHandler : DeleteCommandHandler<WorkTaskType, WorkTaskTypeViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;
    private Func<KeyValuePair<string, object>, string> ByKey = kv => kv.Key;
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
    public override Task<IServiceResponse<WorkTaskTypeViewModel>> Handle(DeleteCommand<WorkTaskTypeViewModel> request, CancellationToken cancellationToken) {
        try {
            throw new Exception("Cannot manually delete task types.");
        }
        catch (Exception e) {
            return Task.FromResult(ServiceResponse<WorkTaskTypeViewModel>.Failure(e));
        }
    }
}
