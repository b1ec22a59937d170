using MediatR;
using AutoMapper;
using PELSATRA.Repositories;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Utilities;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PELSATRA.Nucleus.Features.Tasking.WorkTaskTypes.Commands;

/// <summary>
/// <para>
/// Contains the logic implementation for the <see cref="UpdateCommand{TArguments, TResult}"/>
/// request and the entity of type <see cref="WorkTaskType"/>.
/// </para>
/// <para>
/// In other words, handles UPDATE requests that have the Test payload.
/// It will return a <see cref="ServiceResponse{T}"/>
/// payload that contains an object of its view model, <see cref="WorkTaskTypeViewModel"/>
/// of the updated row.
/// </para>
/// </summary>
internal class UpdateHandler : UpdateCommandHandler<WorkTaskType, WorkTaskTypeInput, WorkTaskTypeViewModel> {
    private readonly ITaskingTypeService _taskingTypeService;

    /// <summary>
    /// Parameterized constructor. Every <see cref="IRequestHandler{TRequest, TResponse}"/> implementation
    /// should include the Unit of Work interface, and auto mapper configuration instance.
    /// </summary>
    /// <param name="unitOfWork">Unit of work design pattern implementation. Abstraction over Entity Framework.</param>
    /// <param name="mapper">The auto mapper configuration instance.</param>
    public UpdateHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, ITaskingTypeService taskingTypeService, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context) {
        _taskingTypeService = taskingTypeService;
    }

    /// <inheritdoc/>
    public override async Task<IServiceResponse<WorkTaskTypeViewModel>> Handle(UpdateCommand<WorkTaskTypeInput, WorkTaskTypeViewModel> command, CancellationToken cancellationToken) {
        try {
            var entity = _mapper.Map<WorkTaskType>(command.Value);
            IEnumerable<WorkOrderTask> tasks = await _unitOfWork.Repository<WorkOrderTask>().GetAll();
            tasks = tasks.Where(task => task.WorkTaskTypeId == entity.Id).ToList();
            foreach (var task in tasks) {
                await UpdateRequirements(task, entity);
            }
            await _taskingTypeService.UpsertType(entity);
            return ServiceResponse<WorkTaskTypeViewModel>.Created<WorkTaskType>(_mapper.Map<WorkTaskTypeViewModel>(entity));
        }
        catch (Exception e) {
            return ServiceResponse<WorkTaskTypeViewModel>.Failure(e);
        }
    }

    private async ValueTask UpdateRequirements(WorkOrderTask task, WorkTaskType type) {
        Dictionary<string, object> typeAdditionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(type.AdditionalData ?? "") ?? new Dictionary<string, object>();
        Dictionary<string, object> taskAdditionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(task.AdditionalData ?? "") ?? new Dictionary<string, object>();
        Dictionary<string, object> taskDepreciatedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(task.DepreciatedData ?? "") ?? new Dictionary<string, object>();

        taskDepreciatedData = taskAdditionalData.ExceptByKey(typeAdditionalData.Keys).UnionByKey(taskDepreciatedData)
            .ToDictionary(x => x.Key, x => MakeValue(x.Value));
        taskAdditionalData = taskAdditionalData.UnionByKey(taskDepreciatedData).IntersectByKey(typeAdditionalData.Keys)
            .UnionByKey(typeAdditionalData).ToDictionary(x => x.Key, x => MakeValue(x.Value));
        taskDepreciatedData = taskDepreciatedData.ExceptByKey(typeAdditionalData.Keys).ToDictionary(x => x.Key, x => MakeValue(x.Value));

        task.AdditionalData = JsonConvert.SerializeObject(taskAdditionalData);
        task.DepreciatedData = JsonConvert.SerializeObject(taskDepreciatedData);
        
        await _unitOfWork.Repository<WorkOrderTask>().Update(task);
        await _unitOfWork.Save(default);
    }

    private object MakeValue(object value) {
        if (value is JArray) return string.Empty;
        return value;
    }
}
