using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Utilities;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.WorkTaskTypes.Commands;

/// <summary>
/// <para>
/// Contains the logic implementation for the <see cref="CreateCommand{TArguments, TResult}"/>
/// request and the entity of type <see cref="WorkTaskType"/>.
/// </para>
/// <para>In other words, handles POST requests that have the Test payload.</para>
/// </summary>
internal class CreateHandler : CreateCommandHandler<WorkTaskType, WorkTaskTypeInput, WorkTaskTypeViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public CreateHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override Task<IServiceResponse<WorkTaskTypeViewModel>> Handle(CreateCommand<WorkTaskTypeInput, WorkTaskTypeViewModel> command, CancellationToken cancellationToken) {
        try {
            throw new Exception("Cannot manually create task types.");
        }
        catch (Exception e) {
            return Task.FromResult(ServiceResponse<WorkTaskTypeViewModel>.Failure(e));
        }
    }
}
