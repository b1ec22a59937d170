using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Command;

/// <summary>Removes several invoices of orders at once (<see cref="Services.ModelService.OrderInvoiceService.OrderInvoiceService"/>), after the CanDeleteRange rule.</summary>
internal class DeleteRangeHandler : DeleteRangeCommandHandler<OrderInvoice, OrderInvoiceViewModel>
{
    public DeleteRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }
}

/// <summary>Adds or changes several invoices of orders at once, after the CanUpsertRange rule.</summary>
internal class UpsertRangeHandler : UpsertRangeCommandHandler<OrderInvoice, OrderInvoiceInput, OrderInvoiceViewModel>
{
    public UpsertRangeHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context)
        : base(unitOfWork, mapper, zipper, accessor, context)
    {
    }
}
