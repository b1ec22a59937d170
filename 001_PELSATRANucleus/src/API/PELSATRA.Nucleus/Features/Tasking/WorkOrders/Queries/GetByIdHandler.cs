using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Queries;
internal class GetByIdHandler : GetByIdQueryHandler<WorkOrder, WorkOrderViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;
    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService) : base(unitOfWork, mapper)
    {
        _taskingTypeService = taskingTypeService;
    }

    public override async Task<IServiceResponse<WorkOrderViewModel>> Handle(GetByIdQuery<WorkOrderViewModel> request, CancellationToken cancellationToken)
    {
        var response = await base.Handle(request, cancellationToken);
        if (response?.Result != null)
        {
            var workOrder = response.Result;
            try
            {
                var workOrderTypes = await _taskingTypeService.GetType<WorkRequestType>(workOrder.WorkOrderTypeId);
                if (workOrderTypes is not null)
                {
                    workOrder.WorkOrderTypeName = workOrderTypes.Name;
                }
                else
                {
                    workOrder.WorkOrderTypeName = "Default";
                }
            }
            catch (Exception)
            {
                workOrder.WorkOrderTypeName = "Default";
            }

            response.Result = workOrder;
        }
        return response;
    }
}
