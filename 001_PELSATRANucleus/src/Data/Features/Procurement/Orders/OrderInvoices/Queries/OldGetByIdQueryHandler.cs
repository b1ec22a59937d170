/*
 * Looks up a single order invoice by id. A found invoice gives a success response, a missing one
 * gives a not-found response, and any exception gives a failure response.
 */
using AutoMapper;
using System;

namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Queries;

[UsedImplicitly]
internal class OldGetByIdQuery : GetByIdQueryHandler<OrderInvoice, OrderInvoice>
{
    public OldGetByIdQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper) { }

    public override async Task<IServiceResponse<OrderInvoice>> Handle(GetByIdQuery<OrderInvoice> request,
        CancellationToken cancellationToken) {
        try {
            var invoice = await _unitOfWork.Repository<OrderInvoice>().GetById(request.Id, true);
            // A null result is turned into NotFound rather than a Success holding null.
            if (invoice != null)
                return ServiceResponse<OrderInvoice>.Success(invoice);

            return ServiceResponse<OrderInvoice>.NotFound<OrderInvoice>();
        } catch (Exception e) {
            return ServiceResponse<OrderInvoice>.Failure(e);
        }
    }
}
