/*
 * Order item service that inherits everything from the generic model service.
 */
using MediatR;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Services.ModelService.OrderItemService;

public class OrderItemService : ModelService<OrderItem>, IOrderItemService
{
    public OrderItemService(IMediator mediator) : base(mediator)
    { }
}
