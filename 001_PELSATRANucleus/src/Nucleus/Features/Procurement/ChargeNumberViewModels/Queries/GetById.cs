/*
 * Runs the generic get-by-id query for a charge number, then hides the record from users who may
 * not view it. The same visibility rule as the list queries comes from ChargeNumberUtilities.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using AutoMapper;
using MediatR;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Procurement.ChargeNumbers.Queries
{
    class GetByIdHandler : GetByIdQueryHandler<Data.Models.ChargeNumber, ChargeNumberViewModel>
    {
        private readonly IHttpContextAccessor _accessor;
        public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) 
            : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }

        public override async Task<IServiceResponse<ChargeNumberViewModel>> Handle(GetByIdQuery<ChargeNumberViewModel> request, CancellationToken cancellationToken)
        {
            var getByIdResponse = await base.Handle(request, cancellationToken);
            var chargeNumber = getByIdResponse.Result;
            // A null result, for example no matching id, is returned untouched.
            if (chargeNumber != null)
            {
                if (!ChargeNumberUtilities.CanUserViewChargeNumber(_accessor.HttpContext.User, chargeNumber))
                {
                    // The record is blanked rather than failing the request, so a hidden charge
                    // number looks the same to the caller as a missing one.
                    getByIdResponse.Result = null;
                }
            }
            return getByIdResponse;
        }        
    }
}
