using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using AutoMapper.QueryableExtensions;
using PELSATRA.Nucleus.Features.Generic.Queries;
using IExtensions = System.Linq.IQueryableExtensions;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypeStatues.Queries;

/// <summary>
/// <para>
/// Contains the logic to handle <see cref="GetWithPaginationQuery{T}"/>
/// for the entity <see cref="WorkRequestTypeStatus"/>.
/// </para>
/// <para>
/// In other words, handles requests for paginated resource collections.
/// It will return a <see cref="ServiceResponse{T}"/> payload that contains
/// a collection (<see cref="PaginatedList{TEntity}"/> where TEntity: IQueryable) of its view model type, <see cref="WorkRequestTypeStatusViewModel"/>.
/// In this case, user can only get the basic fields including Id, DisplayName, Color, and Index.,
/// </para>
/// </summary>
/// <remarks>
/// We enabled auto mapper power on <see cref="IQueryable{T}"/> through <see cref="ProjectToExtensions.ProjectTo{TEntity}(IQueryable{WorkRequestTypeStatus}, AutoMapper.IConfigurationProvider)"/>.
/// Which follows a abstraction best practice approach when working with Entity Framework.
/// To gain more knowledge about this topic see https://docs.automapper.org/en/stable/Queryable-Extensions.html.
/// </remarks>
internal class GetWithPaginationHandler : GetWithPaginationQueryHandler<WorkRequestTypeStatus, WorkRequestTypeStatusViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService)
        : base(unitOfWork, mapper) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override async Task<IServiceResponse<IEnumerable<WorkRequestTypeStatusViewModel>>> Handle(GetWithPaginationQuery<WorkRequestTypeStatusViewModel> request, CancellationToken cancellationToken) {
        try {
            var items = (await _taskingTypeService.GetWorkRequestTypeStatuses()).AsQueryable().ProjectTo<WorkRequestTypeStatusViewModel>(_mapper.ConfigurationProvider);
            return ServiceResponse<IEnumerable<WorkRequestTypeStatusViewModel>>.Success(items.ToPaginatedList(request.CurrentPage, request.PageSize ?? 10));
        }
        catch (Exception e) {
            return ServiceResponse<IEnumerable<WorkRequestTypeStatusViewModel>>.Failure(e);
        }
    }
}
