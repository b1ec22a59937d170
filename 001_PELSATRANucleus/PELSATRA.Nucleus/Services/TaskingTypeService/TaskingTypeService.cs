/*
 * Reads and writes work request types, task types, their statuses and pipelines through the unit
 * of work. Reads are untracked and ordered by id, and a single get throws KeyNotFoundException for
 * an unknown id. Upsert inserts or updates depending on whether the id is already stored, deleting
 * an unknown id does nothing, and each write saves at once. Pipeline updates copy fields onto the
 * tracked row instead.
 */
namespace PELSATRA.Nucleus.Services.TaskingTypeService;

/// <summary>
/// Stores the work request types, task types, their statuses and pipelines. The callers give each new
/// row its id (one more than the highest), so an upsert inserts a row whose id is not stored yet.
/// </summary>
public class TaskingTypeService : ITaskingTypeService
{
    private readonly IUnitOfWork _unitOfWork;

    public TaskingTypeService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    public ValueTask DeleteRequestTypePipeline(int id) => Delete<WorkRequestTypePipeline>(id);

    public ValueTask DeleteType<TaskingType>(int id) where TaskingType : WorkOrderType => Delete<TaskingType>(id);

    public ValueTask DeleteWorkRequestTypeStatus(int id) => Delete<WorkRequestTypeStatus>(id);

    public async ValueTask<WorkRequestTypePipeline> GetRequestTypePipeline(int i) =>
        await Get<WorkRequestTypePipeline>(i);

    public async ValueTask<IEnumerable<WorkRequestTypePipeline>> GetRequestTypePipelines() =>
        await GetAll<WorkRequestTypePipeline>();

    public async ValueTask<TaskingType> GetType<TaskingType>(int id) where TaskingType : WorkOrderType, new() =>
        await Get<TaskingType>(id);

    public async ValueTask<IEnumerable<TaskingType>> GetTypes<TaskingType>() where TaskingType : WorkOrderType, new() =>
        await GetAll<TaskingType>();

    public async ValueTask<IEnumerable<WorkRequestTypeStatus>> GetWorkRequestTypeStatuses() =>
        await GetAll<WorkRequestTypeStatus>();

    /// <summary>The behaviours are owned JSON collections, which a detached pipeline can't bring along on update: the
    /// stored pipeline takes them over.</summary>
    public async ValueTask UpsertRequestTypePipeline(WorkRequestTypePipeline pipeline)
    {
        // The stored pipeline is loaded tracked, so the assignments below are what the save
        // writes.
        var stored = await _unitOfWork.Repository<WorkRequestTypePipeline>().Entities.FirstOrDefaultAsync(p => p.Id == pipeline.Id);
        if (stored is null)
        {
            await Upsert(pipeline);
            return;
        }

        // Only these three properties are copied. Any other values on the stored pipeline are
        // kept.
        stored.WorkRequestTypeId = pipeline.WorkRequestTypeId;
        stored.RequestUpdateBehaviors = pipeline.RequestUpdateBehaviors;
        stored.StatusUpdateBehaviors = pipeline.StatusUpdateBehaviors;
        await _unitOfWork.Save();
    }

    public ValueTask UpsertType<TaskingType>(TaskingType taskingType) where TaskingType : WorkOrderType => Upsert(taskingType);

    public ValueTask UpsertWorkRequestTypeStatuses(WorkRequestTypeStatus status) => Upsert(status);

    private async Task<List<T>> GetAll<T>() where T : BaseModel =>
        await _unitOfWork.Repository<T>().Entities.AsNoTracking().OrderBy(t => t.Id).ToListAsync();

    private async Task<T> Get<T>(int id) where T : BaseModel =>
        await _unitOfWork.Repository<T>().Entities.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id)
        ?? throw new KeyNotFoundException($"{typeof(T).Name} {id} was not found.");

    private async ValueTask Upsert<T>(T item) where T : BaseModel
    {
        var repository = _unitOfWork.Repository<T>();
        // The existence check tracks nothing, so Update can attach the passed item without a
        // second tracked instance of the same key.
        if (await repository.Entities.AsNoTracking().AnyAsync(t => t.Id == item.Id))
        {
            await repository.Update(item);
        }
        else
        {
            await repository.Add(item);
        }

        await _unitOfWork.Save();
    }

    private async ValueTask Delete<T>(int id) where T : BaseModel
    {
        var repository = _unitOfWork.Repository<T>();
        var item = await repository.Entities.FirstOrDefaultAsync(t => t.Id == id);
        // An id with no stored row is skipped without saving.
        if (item != null)
        {
            await repository.Delete(item);
            await _unitOfWork.Save();
        }
    }
}
