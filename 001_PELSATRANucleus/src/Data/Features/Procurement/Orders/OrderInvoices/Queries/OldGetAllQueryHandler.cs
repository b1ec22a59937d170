/*
 * Returns every order invoice from the repository, wrapped in a success response, or a failure
 * response carrying any exception thrown.
 */
using AutoMapper;
using System;

namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Queries;

[UsedImplicitly]
internal class OldGetAllQuery : GetAllQueryHandler<OrderInvoice, OrderInvoice>
{
    public OldGetAllQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper) { }

    public override async Task<IServiceResponse<IEnumerable<OrderInvoice>>> Handle(GetAllQuery<OrderInvoice> request,
        CancellationToken cancellationToken) {
        try {
            // The entities are returned as the repository yields them, with no mapping step in
            // this override.
            return ServiceResponse<IEnumerable<OrderInvoice>>.Success(
                await _unitOfWork.Repository<OrderInvoice>().GetAll(true));
        } catch (Exception e) {
            return ServiceResponse<IEnumerable<OrderInvoice>>.Failure(e);
        }
    }
}
