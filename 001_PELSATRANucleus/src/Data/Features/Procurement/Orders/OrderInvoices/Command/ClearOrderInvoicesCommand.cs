/*
 * Empties an order's invoice collection and saves the change through the unit of work, reporting
 * the outcome as a service response. Any exception becomes a failure response instead of
 * propagating.
 */
using System;

namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Command;

internal class ClearOrderInvoicesCommandHandler : IRequestHandler<ClearOrderInvoicesCommand, IServiceResponse>
{
    private readonly IUnitOfWork _unitOfWork;

    public ClearOrderInvoicesCommandHandler(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    public async Task<IServiceResponse> Handle(ClearOrderInvoicesCommand request, CancellationToken cancellationToken) {
        try {
            // The Include loads the invoices so that Clear acts on the tracked collection.
            var order = await _unitOfWork.Repository<Order>().Entities.Include(o => o.Invoices).FirstOrDefaultAsync(o => o.Id == request.OrderId, cancellationToken);
            if (order != null) {
                if (order.Invoices !=  null && order.Invoices.Count > 0) {
                    order.Invoices.Clear();
                }
            }

            // Save runs even when no order matched, so an unknown OrderId still yields Success.
            await _unitOfWork.Save(cancellationToken);
            return ServiceResponse.Success();
        } catch (Exception ex) {
            return ServiceResponse.Failure(ex);
        }
    }
}
