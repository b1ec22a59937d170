/*
 * Returns every Order entity, loaded without change tracking and not mapped, and turns any
 * exception into a failure response instead of throwing.
 */
using PELSATRA.Nucleus.Features.Generic.Queries;

namespace PELSATRA.Nucleus.Features.Procurement.Orders.Queries;

internal class OldGetAllQuery : GetAllQueryHandler<Order, Order>
{
    public OldGetAllQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public override async Task<IServiceResponse<IEnumerable<Order>>> Handle(
        GetAllQuery<Order> request, CancellationToken cancellationToken)
    {
        try
        {
            // The entities come back as stored, because the mapper handed to the base is not
            // applied here.
            return ServiceResponse<IEnumerable<Order>>.Success(
                await _unitOfWork.Repository<Order>()
                    .GetAll(asNoTracking: true));
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<Order>>.Failure(e);
        }
    }
}
