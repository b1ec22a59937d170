/*
 * Fetches one Order entity by id without change tracking and returns it unmapped. A missing id
 * gives a not-found response, and any exception gives a failure response.
 */
using PELSATRA.Nucleus.Features.Generic.Queries;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Queries;

internal class OldGetByIdQuery : GetByIdQueryHandler<Order, Order>
{
    public OldGetByIdQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public override async Task<IServiceResponse<Order>> Handle(
        GetByIdQuery<Order> request,
        CancellationToken cancellationToken)
    {
        try
        {
            Order? order =
                await _unitOfWork.Repository<Order>().GetById(request.Id, asNoTracking: true);
            // Treating a null lookup as NotFound, and not as a failure, lets callers tell a
            // missing order apart from an error.
            if (order == null)
            {
                return ServiceResponse<Order>.NotFound<Order>();
            }
            return ServiceResponse<Order>.Success(order);
        }
        catch (Exception ex)
        {
            return ServiceResponse<Order>.Failure(ex);
        }
    }
}
