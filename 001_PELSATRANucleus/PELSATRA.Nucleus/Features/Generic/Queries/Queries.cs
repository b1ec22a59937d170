
/*
 * Query requests for all rows, one row by id, and one page of rows, plus their generic handlers.
 * Each handler starts from the untracked rows of TModel. Query adds the includes the response
 * needs, loads the rows and maps them to TResponse. Success and failure are both wrapped in a
 * service response; exceptions are caught and returned as Failure rather than thrown to the
 * caller.
 */
namespace PELSATRA.Nucleus.Features.Generic.Queries;

public class GetAllQuery<TResponse> : IRequest<IServiceResponse<IEnumerable<TResponse>>>
{
}

public class GetByIdQuery<TResponse> : IRequest<IServiceResponse<TResponse>>
{
    public GetByIdQuery(int id) => Id = id;

    public int Id { get; set; }
}

public class GetWithPaginationQuery<TResponse> : IRequest<IServiceResponse<IEnumerable<TResponse>>>
{
    /// <summary>
    /// A null pageSize makes the handler use 10 rows per page.
    /// </summary>
    public GetWithPaginationQuery(int currentPage, int? pageSize)
    {
        CurrentPage = currentPage;
        PageSize = pageSize;
    }

    public int CurrentPage { get; set; }
    public int? PageSize { get; set; }
}

/// <summary>Reads the models of <typeparamref name="TModel"/> as <typeparamref name="TResponse"/>.</summary>
public abstract class GenericQueryHandler<TModel, TResponse> where TModel : class
{
    protected readonly IUnitOfWork _unitOfWork;
    protected readonly IMapper _mapper;

    protected GenericQueryHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    /// <summary>The models of the query as responses, loaded with what the responses are mapped from.</summary>
    protected async Task<List<TResponse>> Query(IQueryable<TModel> models, CancellationToken cancellationToken)
    {
        // IncludeFor ends with AsTracking, and in EF Core the last tracking call wins, so these
        // rows are tracked despite the handlers' AsNoTracking.
        var items = await models.IncludeFor<TModel, TResponse>().ToListAsync(cancellationToken);
        // When TModel and TResponse are the same type, the loaded list is returned as is and
        // AutoMapper is not called.
        return items is List<TResponse> same ? same : _mapper.Map<List<TResponse>>(items);
    }
}

public class GetAllQueryHandler<TModel, TResponse> : GenericQueryHandler<TModel, TResponse>,
    IRequestHandler<GetAllQuery<TResponse>, IServiceResponse<IEnumerable<TResponse>>>
    where TModel : BaseModel
{
    public GetAllQueryHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public virtual async Task<IServiceResponse<IEnumerable<TResponse>>> Handle(GetAllQuery<TResponse> request, CancellationToken cancellationToken)
    {
        try
        {
            var items = await Query(_unitOfWork.Repository<TModel>().Entities.AsNoTracking(), cancellationToken);
            return ServiceResponse<IEnumerable<TResponse>>.Success(items);
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TResponse>>.Failure(e);
        }
    }
}

public class GetByIdQueryHandler<TModel, TResponse> : GenericQueryHandler<TModel, TResponse>,
    IRequestHandler<GetByIdQuery<TResponse>, IServiceResponse<TResponse>>
    where TModel : BaseModel
{
    public GetByIdQueryHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public virtual async Task<IServiceResponse<TResponse>> Handle(GetByIdQuery<TResponse> request, CancellationToken cancellationToken)
    {
        try
        {
            // The Id filter runs in the database, so at most one row and its includes are loaded;
            // an empty result becomes a NotFound response named by TModel.
            var item = (await Query(_unitOfWork.Repository<TModel>().Entities.AsNoTracking().Where(m => m.Id == request.Id), cancellationToken))
                .FirstOrDefault();
            return item == null
                ? ServiceResponse<TResponse>.NotFound<TModel>()
                : ServiceResponse<TResponse>.Success(item);
        }
        catch (Exception e)
        {
            return ServiceResponse<TResponse>.Failure(e);
        }
    }
}

public class GetWithPaginationQueryHandler<TModel, TResponse> : GenericQueryHandler<TModel, TResponse>,
    IRequestHandler<GetWithPaginationQuery<TResponse>, IServiceResponse<IEnumerable<TResponse>>>
    where TModel : BaseModel
{
    public GetWithPaginationQueryHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public virtual async Task<IServiceResponse<IEnumerable<TResponse>>> Handle(GetWithPaginationQuery<TResponse> request, CancellationToken cancellationToken)
    {
        try
        {
            // A page of 0 or below is read as page 1, even though the validator normally rejects
            // it.
            var currentPage = Math.Max(request.CurrentPage, 1);
            var pageSize = request.PageSize ?? 10;
            // Ordering by Id gives Skip and Take a stable order, so consecutive pages neither
            // repeat nor miss rows.
            var models = _unitOfWork.Repository<TModel>().Entities.AsNoTracking().OrderBy(m => m.Id);
            // The total counts every row of the table, in a separate query before paging.
            var totalCount = await models.CountAsync(cancellationToken);
            // For page 3 with pageSize 10 this skips 20 rows and takes 10. A pageSize of 0 or
            // below returns every row, but that pageSize is still passed on to PaginatedList.
            var items = await Query(pageSize > 0 ? models.Skip((currentPage - 1) * pageSize).Take(pageSize) : models, cancellationToken);
            return ServiceResponse<IEnumerable<TResponse>>.Success(new PaginatedList<TResponse>(items, totalCount, currentPage, pageSize));
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TResponse>>.Failure(e);
        }
    }
}
