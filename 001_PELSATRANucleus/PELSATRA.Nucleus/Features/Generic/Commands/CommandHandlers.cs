/*
 * Handles the generic create, update, delete, delete-range and upsert-range commands for any
 * BaseModel. Each handler maps the request onto a model with the mapper and records a domain event
 * on it. It then saves through the unit of work and rereads the saved row to build the response.
 * Id lists in requests are turned into related collections by reflection. Any exception is
 * returned as a Failure response instead of being thrown. The matching pre-processors have already
 * checked permissions before these run.
 */
using System.Collections;
using System.Reflection;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Features.Generic.Commands;

/// <summary>What every command handler of <typeparamref name="TModel"/> is built with.</summary>
public abstract class GenericCommandHandler<TModel> where TModel : BaseModel
{
    protected readonly IUnitOfWork _unitOfWork;
    protected readonly IMapper _mapper;
    protected readonly IZipper _zipper;
    protected readonly IHttpContextAccessor _accessor;
    protected readonly IApplicationDbContext _context;

    protected GenericCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _zipper = zipper;
        _accessor = accessor;
        _context = context;
    }

    /// <summary>The model as <typeparamref name="TResponse"/>, read back with what the response names from related rows.</summary>
    protected async Task<TResponse> ToResponse<TResponse>(TModel item, CancellationToken cancellationToken)
    {
        // When the response type is the model itself, the item is returned without a second read.
        if (item is TResponse same)
        {
            return same;
        }

        // Rereads the saved row with the includes IncludeFor picks for the response type, so names
        // from related rows are filled. If no row is found, the in-memory item is mapped instead.
        var stored = await _unitOfWork.Repository<TModel>().Entities.AsNoTracking()
            .Where(m => m.Id == item.Id)
            .IncludeFor<TModel, TResponse>()
            .FirstOrDefaultAsync(cancellationToken);
        return _mapper.Map<TResponse>(stored ?? item);
    }

    /// <summary>
    /// Sets each of the model's related collections that the request names by ids ("AssigneesIds" for
    /// "Assignees", "UserIds" for "Users") to the rows with those ids.
    /// </summary>
    protected async Task SetRelatedByIds<TRequest>(TModel item, TRequest request, CancellationToken cancellationToken)
    {
        // An Ids property set to null is skipped and keeps its collection. An empty list clears
        // the collection.
        foreach (var (navigation, ids) in RelatedIds(request))
        {
            var relatedType = navigation.PropertyType.GetGenericArguments()[0];
            // The related type is known only at runtime, so the generic LoadByIds is built and
            // called through reflection.
            var related = await (Task<IList>)typeof(GenericCommandHandler<TModel>)
                .GetMethod(nameof(LoadByIds), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(relatedType)
                .Invoke(this, new object[] { ids, cancellationToken })!;
            // The loaded rows are copied into a List of the related type, so the navigation
            // property must accept a List of that element.
            var collection = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(relatedType))!;
            foreach (var entity in related)
            {
                collection.Add(entity);
            }

            // The whole collection is replaced, so related rows whose ids are not listed are no
            // longer linked.
            navigation.SetValue(item, collection);
        }
    }

    /// <summary>The names of the collections <see cref="SetRelatedByIds"/> sets, to load them with the model.</summary>
    protected static IEnumerable<string> RelatedNavigations<TRequest>() =>
        typeof(TRequest).GetProperties().Select(p => Navigation(p)?.Name).OfType<string>();

    private static IEnumerable<(PropertyInfo Navigation, IEnumerable<int> Ids)> RelatedIds<TRequest>(TRequest request) =>
        typeof(TRequest).GetProperties()
            .Select(p => (Navigation: Navigation(p), Ids: p.GetValue(request) as IEnumerable<int>))
            .Where(x => x.Navigation != null && x.Ids != null)
            .Select(x => (x.Navigation!, x.Ids!));

    private static PropertyInfo? Navigation(PropertyInfo idsProperty)
    {
        if (!idsProperty.Name.EndsWith("Ids") || !typeof(IEnumerable<int>).IsAssignableFrom(idsProperty.PropertyType))
        {
            return null;
        }

        // Strips "Ids": "AssigneesIds" gives "Assignees", which is found directly; "UserIds" gives
        // "User", which is not found, so "Users" is tried.
        var name = idsProperty.Name[..^3];
        var navigation = typeof(TModel).GetProperty(name) ?? typeof(TModel).GetProperty(name + "s");
        // Only a writable generic collection of BaseModel-derived rows qualifies; any other match
        // gives null, and the property is ignored.
        return navigation is { CanWrite: true, PropertyType.IsGenericType: true }
               && navigation.PropertyType.GetGenericArguments()[0].IsSubclassOf(typeof(BaseModel))
            ? navigation
            : null;
    }

    private async Task<IList> LoadByIds<TRelated>(IEnumerable<int> ids, CancellationToken cancellationToken) where TRelated : BaseModel
    {
        var idList = ids.ToList();
        // Ids with no row are skipped silently, and a repeated id yields one row.
        return await _unitOfWork.Repository<TRelated>().Entities.Where(e => idList.Contains(e.Id)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Null when there is no HTTP request or no stored user matches the principal.
    /// </summary>
    protected async Task<User?> CurrentUser() =>
        _accessor.HttpContext?.User is { } user ? await user.GetCurrentUserFromUnitOfWork(_unitOfWork) : null;
}

public class CreateCommandHandler<TModel, TRequest, TResponse> : GenericCommandHandler<TModel>,
    IRequestHandler<CreateCommand<TRequest, TResponse>, IServiceResponse<TResponse>>
    where TModel : BaseModel
{
    public CreateCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public virtual async Task<IServiceResponse<TResponse>> Handle(CreateCommand<TRequest, TResponse> command, CancellationToken cancellationToken)
    {
        try
        {
            var item = _mapper.Map<TModel>(command.Value);
            // The id the request carried is discarded so the database assigns a new key.
            item.Id = 0;
            var ownerId = typeof(TModel).GetProperty(nameof(BaseOwnerModel.OwnerId));
            // OwnerId is filled from the signed-in user only when the model has an int OwnerId
            // that mapping left at 0. An owner set by the request is kept.
            if (ownerId?.PropertyType == typeof(int) && (int)ownerId.GetValue(item)! == 0 && await CurrentUser() is { } owner)
            {
                ownerId.SetValue(item, owner.Id);
            }

            await SetRelatedByIds(item, command.Value, cancellationToken);
            item.AddDomainEvent(new CreateEvent<TModel>(item));
            await _unitOfWork.Repository<TModel>().Add(item);
            await _unitOfWork.Save(cancellationToken);
            // The response is built after the save, so the reread finds the row under its new id.
            return ServiceResponse<TResponse>.Created<TModel>(await ToResponse<TResponse>(item, cancellationToken));
        }
        catch (Exception e)
        {
            return ServiceResponse<TResponse>.Failure(e);
        }
    }
}

public class UpdateCommandHandler<TModel, TRequest, TResponse> : GenericCommandHandler<TModel>,
    IRequestHandler<UpdateCommand<TRequest, TResponse>, IServiceResponse<TResponse>>
    where TModel : BaseModel
{
    public UpdateCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public virtual async Task<IServiceResponse<TResponse>> Handle(UpdateCommand<TRequest, TResponse> command, CancellationToken cancellationToken)
    {
        try
        {
            var id = RequestId.Of(command.Value);
            // Includes the collections the request can replace.
            var entities = RelatedNavigations<TRequest>()
                .Aggregate(_unitOfWork.Repository<TModel>().Entities, (query, navigation) => query.Include(navigation));
            // Two reads of the same row with the same includes: an untracked snapshot of the state
            // before the change for the event, and a tracked copy that gets modified and saved.
            var oldItem = await entities.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
            var item = await entities.AsTracking().FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
            if (oldItem == null || item == null)
            {
                return ServiceResponse<TResponse>.NotFound<TModel>();
            }

            // Copies the request onto the tracked item in place. SetRelatedByIds runs afterwards,
            // so its collections are the ones saved.
            _mapper.Map(command.Value, item);
            await SetRelatedByIds(item, command.Value, cancellationToken);
            item.AddDomainEvent(new UpdateEvent<TModel>(oldItem, item));
            await _unitOfWork.Save(cancellationToken);
            // The zip is rebuilt after the save, from the files the saved item now holds.
            UpdateZipFiles(item);
            return ServiceResponse<TResponse>.Updated<TModel>(await ToResponse<TResponse>(item, cancellationToken));
        }
        catch (Exception e)
        {
            return ServiceResponse<TResponse>.Failure(e);
        }
    }

    /// <summary>Rebuilds the zip of the attachments of <paramref name="item"/> (its Files), or removes it when there are none.</summary>
    protected void UpdateZipFiles(TModel item)
    {
        // Models with no Files property holding HubFiles have no zip, and nothing is done for
        // them.
        if (typeof(TModel).GetProperty("Files")?.GetValue(item) is not IEnumerable<HubFile> attached)
        {
            return;
        }

        // A model type named WorkOrder with id 42 gives "WorkOrder/42/attachments.zip".
        var zipKey = $"{typeof(TModel).Name}/{item.Id}/attachments.zip";
        var files = attached.ToList();
        if (files.Count == 0)
        {
            // When the item has no attachments left, its old zip is removed.
            _zipper.DeleteZip(zipKey);
            return;
        }

        _zipper.ZipToCloud(zipKey, _zipper.MakeFileData(files.Select(f => new ZipFile
        {
            Name = f.Name,
            Extension = f.Extension,
            ObjectKey = f.ObjectKey
        })));
    }
}

public class DeleteCommandHandler<TModel, TResponse> : GenericCommandHandler<TModel>,
    IRequestHandler<DeleteCommand<TResponse>, IServiceResponse<TResponse>>
    where TModel : BaseModel
{
    public DeleteCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public virtual async Task<IServiceResponse<TResponse>> Handle(DeleteCommand<TResponse> command, CancellationToken cancellationToken)
    {
        try
        {
            var item = await _unitOfWork.Repository<TModel>().Entities.FirstOrDefaultAsync(m => m.Id == command.Id, cancellationToken);
            if (item == null)
            {
                return ServiceResponse<TResponse>.NotFound<TModel>();
            }

            // The response is built before the delete, since a reread afterwards would find no
            // row.
            var response = await ToResponse<TResponse>(item, cancellationToken);
            item.AddDomainEvent(new DeleteEvent<TModel>(item));
            await _unitOfWork.Repository<TModel>().Delete(item);
            await _unitOfWork.Save(cancellationToken);
            return ServiceResponse<TResponse>.Deleted<TModel>(response);
        }
        catch (Exception e)
        {
            return ServiceResponse<TResponse>.Failure(e);
        }
    }
}

public class DeleteRangeCommandHandler<TModel, TResponse> : GenericCommandHandler<TModel>,
    IRequestHandler<DeleteRangeCommand<TResponse>, IServiceResponse<IEnumerable<TResponse>>>
    where TModel : BaseModel
{
    public DeleteRangeCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public virtual async Task<IServiceResponse<IEnumerable<TResponse>>> Handle(DeleteRangeCommand<TResponse> command, CancellationToken cancellationToken)
    {
        try
        {
            var ids = command.Ids.ToList();
            // Ids with no row are skipped, so the response lists only the rows actually deleted.
            var items = await _unitOfWork.Repository<TModel>().Entities.Where(m => ids.Contains(m.Id)).ToListAsync(cancellationToken);
            var responses = new List<TResponse>();
            foreach (var item in items)
            {
                responses.Add(await ToResponse<TResponse>(item, cancellationToken));
                item.AddDomainEvent(new DeleteEvent<TModel>(item));
                await _unitOfWork.Repository<TModel>().Delete(item);
            }

            // All deletes are written in one save.
            await _unitOfWork.Save(cancellationToken);
            return ServiceResponse<IEnumerable<TResponse>>.Deleted<TModel>(responses);
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TResponse>>.Failure(e);
        }
    }
}

public class UpsertRangeCommandHandler<TModel, TRequest, TResponse> : GenericCommandHandler<TModel>,
    IRequestHandler<UpsertRangeCommand<TRequest, TResponse>, IServiceResponse<IEnumerable<TResponse>>>
    where TModel : BaseModel
{
    public UpsertRangeCommandHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }

    public virtual async Task<IServiceResponse<IEnumerable<TResponse>>> Handle(UpsertRangeCommand<TRequest, TResponse> command, CancellationToken cancellationToken)
    {
        try
        {
            var items = new List<TModel>();
            foreach (var upsert in command.Upserts)
            {
                var id = RequestId.Of(upsert);
                // Id 0 means create. A non-zero id with no row also creates a new item, which gets
                // a fresh id.
                var item = id == 0 ? null : await _unitOfWork.Repository<TModel>().Entities.FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
                if (item == null)
                {
                    item = _mapper.Map<TModel>(upsert);
                    item.Id = 0;
                    item.AddDomainEvent(new CreateEvent<TModel>(item));
                    await _unitOfWork.Repository<TModel>().Add(item);
                }
                else
                {
                    // A separate untracked read captures the old state for the event. FirstAsync
                    // throws if the row is gone, and the catch turns that into a Failure.
                    var oldItem = await _unitOfWork.Repository<TModel>().Entities.AsNoTracking().FirstAsync(m => m.Id == id, cancellationToken);
                    _mapper.Map(upsert, item);
                    item.AddDomainEvent(new UpdateEvent<TModel>(oldItem, item));
                }

                items.Add(item);
            }

            // Every create and update is written in one save, and responses are built afterwards
            // so new items are reread under their assigned ids.
            await _unitOfWork.Save(cancellationToken);
            var responses = new List<TResponse>();
            foreach (var item in items)
            {
                responses.Add(await ToResponse<TResponse>(item, cancellationToken));
            }

            // Creates and updates are both reported as Updated.
            return ServiceResponse<IEnumerable<TResponse>>.Updated<TModel>(responses);
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<TResponse>>.Failure(e);
        }
    }
}
