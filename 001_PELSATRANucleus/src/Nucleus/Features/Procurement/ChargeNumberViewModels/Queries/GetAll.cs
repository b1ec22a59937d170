/*
 * Filters the generic get-all result for charge numbers down to the ones the calling user may see.
 * The base handler builds the response first. Each view model in it is then tested against the
 * current HTTP user with ChargeNumberUtilities. The kept items replace the response's result, and
 * the response's other state is returned as the base set it.
 */
using System;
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
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.ChargeNumbers.Queries
{
    class GetAllHandler : GetAllQueryHandler<ChargeNumber, ChargeNumberViewModel>
    {
        private readonly IHttpContextAccessor _accessor;
        public GetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) 
            : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }

        public override async Task<IServiceResponse<IEnumerable<ChargeNumberViewModel>>> Handle(GetAllQuery<ChargeNumberViewModel> request, CancellationToken cancellationToken)
        {
            var getAllResponse = await base.Handle(request, cancellationToken);
            var chargeNumbers = getAllResponse.Result;
            if (chargeNumbers != null)
            {
                // Read once outside the loop, so every item is judged against the same principal.
                var user = _accessor.HttpContext.User;
                var listOfChargeNumbers = new List<ChargeNumberViewModel>();
                foreach (var cn in chargeNumbers)
                {
                    if (ChargeNumberUtilities.CanUserViewChargeNumber(user, cn))
                        listOfChargeNumbers.Add(cn);
                }
                // Kept items stay in source order, so for the names "Alpha", "Viable A", "Beta" a
                // non-admin gets back "Alpha", "Beta".
                getAllResponse.Result = listOfChargeNumbers;
            }
            return getAllResponse;
        }
    }
}
