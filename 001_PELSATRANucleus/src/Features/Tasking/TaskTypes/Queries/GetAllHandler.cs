using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using AutoMapper.QueryableExtensions;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using IExtensions = System.Linq.IQueryableExtensions;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.TaskTypes.Queries;

/// <summary>
/// <para>
/// Contains the logic to handle <see cref="GetAllQuery{T}"/>
/// for the entity <see cref="WorkTaskType"/>.
/// </para>
/// <para>
/// In other words, handles requests for resource collections.
/// It will return a <see cref="ServiceResponse{T}"/> payload that
/// contains a collection (IQueryable) of its view model type, <see cref="WorkTaskTypeViewModel"/>.
/// In this case, user can only get the basic fields including Id, Value, Label and AditionalData.,
/// </para>
/// </summary>
/// <remarks>
/// We enabled auto mapper power on <see cref="IQueryable{T}"/> through <see cref="ProjectToExtensions.ProjectTo{TEntity}(IQueryable{WorkTaskType}, AutoMapper.IConfigurationProvider)"/>.
/// Which follows a abstraction best practice approach when working with Entity Framework.
/// To gain more knowledge about this topic see https://docs.automapper.org/en/stable/Queryable-Extensions.html.
/// </remarks>
internal class GetAllHandler : GetAllQueryHandler<WorkTaskType, WorkTaskTypeViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService)
        : base(unitOfWork, mapper) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override async Task<IServiceResponse<IEnumerable<WorkTaskTypeViewModel>>> Handle(GetAllQuery<WorkTaskTypeViewModel> Task, CancellationToken cancellationToken) {
        try {
            var items = (await _taskingTypeService.GetTypes<WorkTaskType>()).AsQueryable().ProjectTo<WorkTaskTypeViewModel>(_mapper.ConfigurationProvider);
            return ServiceResponse<IEnumerable<WorkTaskTypeViewModel>>.Success(items);
        }
        catch (Exception e) {
            return ServiceResponse<IEnumerable<WorkTaskTypeViewModel>>.Failure(e);
        }
    }
}
