/*
 * Filters the generic get-all result for charge numbers by the same visibility rule, but works on
 * the stored entity type rather than the view model, so no mapping to ChargeNumberViewModel takes
 * place. The current user is resolved and checked before the base handler runs. Visible entities
 * then replace the result list, and the rest of the response is kept as the base returned it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MediatR;
using Newtonsoft.Json;
using AutoMapper;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System;

namespace PELSATRA.Nucleus.Features.Procurement.ChargeNumbers.Queries
{
    class OldGetAllHandler : GetAllQueryHandler<Data.Models.ChargeNumber, Data.Models.ChargeNumber>
    {
        private readonly IHttpContextAccessor _accessor;
        public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) 
            : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }

        public override async Task<IServiceResponse<IEnumerable<ChargeNumber>>> Handle(GetAllQuery<ChargeNumber> request, CancellationToken cancellationToken)
        {
            ClaimsPrincipal user = _accessor.HttpContext.User;
            // Fails before base.Handle, so no query runs for a request without a user.
            if (user == null)
                throw new Exception("User is null");

            var getAllResponse = await base.Handle(request, cancellationToken);
            var chargeNumbers = getAllResponse.Result;

            // A null result skips filtering and is returned as is.
            if (chargeNumbers != null)
            {                
                var listOfChargeNumbers = new List<ChargeNumber>();
                foreach (var cn in chargeNumbers)
                {
                    if (ChargeNumberUtilities.CanUserViewChargeNumber(user, cn))
                        listOfChargeNumbers.Add(cn);
                }
                // The response now holds a List of only the visible entities, in their original
                // order.
                getAllResponse.Result = listOfChargeNumbers;
            }
            return getAllResponse;
        }
    }
}
