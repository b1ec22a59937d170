using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Features.Procurement.OrderItems.Commands;

/// <summary>Removes several items of orders at once (<see cref="Services.ModelService.OrderItemService.OrderItemService"/>), after the CanDeleteRange rule.</summary>
internal class DeleteRangeHandler : DeleteRangeCommandHandler<OrderItem, OrderItemViewModel>
{
    public DeleteRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }
}

/// <summary>Adds or changes several items of orders at once, after the CanUpsertRange rule.</summary>
internal class UpsertRangeHandler : UpsertRangeCommandHandler<OrderItem, OrderItemInput, OrderItemViewModel>
{
    public UpsertRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }
}
