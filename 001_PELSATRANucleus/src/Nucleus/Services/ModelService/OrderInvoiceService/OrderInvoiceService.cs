/*
 * Adds order-invoice operations to the generic model service, and each one only wraps its input in
 * a MediatR command. The handlers behind those commands do the actual work.
 */
using MediatR;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Command;

namespace PELSATRA.Nucleus.Services.ModelService.OrderInvoiceService;

internal class OrderInvoiceService : ModelService<OrderInvoice>, IOrderInvoiceService
{
    public OrderInvoiceService(IMediator mediator) : base(mediator)
    { }

    public async ValueTask<IServiceResponse> ClearInvoices(IModelRequest<int> request)
    {
        // The request's int value is the order id, and every invoice of that order is cleared.
        return await _mediator.Send(new ClearOrderInvoicesCommand { OrderId = request.Value });
    }

    public async ValueTask<IServiceResponse<IEnumerable<OrderInvoiceViewModel>>> DeleteRange(IServiceRequest<IEnumerable<int>> request)
    {
        // The ids are deleted in one range command, with the results typed as invoice view models.
        return await _mediator.Send(new DeleteRangeCommand<OrderInvoiceViewModel>(request.Value));
    }

    public async ValueTask<IServiceResponse<IEnumerable<OrderInvoiceViewModel>>> UpsertRange(IServiceRequest<IEnumerable<OrderInvoiceInput>> request)
    {
        // Invoice inputs go to a single range upsert, which returns the resulting view models.
        return await _mediator.Send(new UpsertRangeCommand<OrderInvoiceInput, OrderInvoiceViewModel>(request.Value));
    }
}
