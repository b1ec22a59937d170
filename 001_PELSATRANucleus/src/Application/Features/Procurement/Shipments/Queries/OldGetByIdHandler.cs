/*
 * Answers a get-by-id shipment query and returns the stored entity unmapped inside a service
 * response. A missing entity gives a not-found response. An exception raised while loading is
 * returned as a failure response.
 */
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Queries;

internal class OldGetByIdHandler : GetByIdQueryHandler<Shipment, Shipment>
{
    private readonly IHttpContextAccessor _accessor;

    public OldGetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<Shipment>> Handle(GetByIdQuery<Shipment> request, CancellationToken cancellationToken)
    {
        try
        {
            // The id comes straight from the query, and the second argument to GetById is always
            // true.
            Shipment? entity = await _unitOfWork.Repository<Shipment>().GetById(request.Id, true);

            if (entity == null)
                return ServiceResponse<Shipment>.NotFound<Shipment>();

            return ServiceResponse<Shipment>.Success(entity);
        }
        catch (Exception e)
        {
            return ServiceResponse<Shipment>.Failure(e);
        }
    }
}
