/*
 * Manages work order types and request type pipelines and statuses through get, upsert and delete
 * calls. The type methods are generic: their type parameter, named TaskingType, must derive from
 * WorkOrderType. The get methods also require a parameterless constructor. Pipelines and statuses
 * use concrete WorkRequestTypePipeline and WorkRequestTypeStatus types.
 */
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Services.TaskingTypeService;

public interface ITaskingTypeService 
{
    ValueTask DeleteRequestTypePipeline(int id);

    /// <summary>
    /// The generic argument picks which WorkOrderType subtype the id refers to.
    /// </summary>
    ValueTask DeleteType<TaskingType>(int id) where TaskingType : WorkOrderType;

    ValueTask DeleteWorkRequestTypeStatus(int id);

    /// <summary>
    /// The pipeline id parameter is named i.
    /// </summary>
    ValueTask<WorkRequestTypePipeline> GetRequestTypePipeline(int i);

    ValueTask<IEnumerable<WorkRequestTypePipeline>> GetRequestTypePipelines();

    ValueTask<TaskingType> GetType<TaskingType>(int id) where TaskingType : WorkOrderType, new();

    ValueTask<IEnumerable<TaskingType>> GetTypes<TaskingType>() where TaskingType : WorkOrderType, new();

    ValueTask<IEnumerable<WorkRequestTypeStatus>> GetWorkRequestTypeStatuses();

    ValueTask UpsertRequestTypePipeline(WorkRequestTypePipeline pipeline);

    ValueTask UpsertType<TaskingType>(TaskingType taskingType) where TaskingType : WorkOrderType;

    ValueTask UpsertWorkRequestTypeStatuses(WorkRequestTypeStatus status);
}
