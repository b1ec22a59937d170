/*
 * Answers a get-all shipment query by loading all Shipment entities from the repository. It
 * returns them unmapped inside a service response.
 */
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Queries
{
    internal class OldGetAllHandler : GetAllQueryHandler<Shipment, Shipment>
    {
        public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
        {
        }

        public override async Task<IServiceResponse<IEnumerable<Shipment>>> Handle(GetAllQuery<Shipment> request, CancellationToken cancellationToken)
        {
            try
            {
                // The query's fields are not read, and the argument passed to GetAll is always
                // true.
                var entities = await _unitOfWork.Repository<Shipment>().GetAll(true);

                return ServiceResponse<IEnumerable<Shipment>>.Success(entities);
            }
            catch (Exception e)
            {
                // An exception from the load is caught and returned as a failure response instead
                // of propagating.
                return ServiceResponse<IEnumerable<Shipment>>.Failure(e);
            }
        }
    }
}
