using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Queries;
internal class GetAllHandler : GetAllQueryHandler<WorkOrder, WorkOrderViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;
    public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService) : base(unitOfWork, mapper)
    {
        _taskingTypeService = taskingTypeService;
    }

    public override async Task<IServiceResponse<IEnumerable<WorkOrderViewModel>>> Handle(GetAllQuery<WorkOrderViewModel> request, CancellationToken cancellationToken)
    {
        var response = await base.Handle(request, cancellationToken);
        if (response?.Result != null)
        {
            var workOrders = response.Result;
            try
            {
                var workOrderTypes = await _taskingTypeService.GetTypes<WorkRequestType>();
                foreach (var workOrder in workOrders)
                {
                    var workOrderType = workOrderTypes.FirstOrDefault(rt => rt.Id == workOrder.WorkOrderTypeId);
                    if (workOrderType is not null)
                    {
                        workOrder.WorkOrderTypeName = workOrderType.Name;
                    }
                    else
                    {
                        workOrder.WorkOrderTypeName = "Default";
                    }
                }
            }
            catch (Exception)
            {
                foreach (var workOrder in workOrders)
                {
                    workOrder.WorkOrderTypeName = "Default";
                }
            }
            response.Result = workOrders;
        }
        return response;
    }
}
