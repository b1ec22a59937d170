/*
 * Answers paged charge number requests without calling the base handler. All charge number
 * entities are read through the unit of work and filtered in memory by ChargeNumberUtilities. Each
 * visible entity is mapped to a view model. The filtered list is then cut into the requested page,
 * so paging counts only rows the user may see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;

namespace PELSATRA.Nucleus.Features.Procurement.ChargeNumbers.Queries
{
    class GetWithPaginationHandler : GetWithPaginationQueryHandler<Data.Models.ChargeNumber, Data.ViewModels.ChargeNumberViewModel>
    {
        private readonly IHttpContextAccessor _accessor;
        public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) 
            : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }
        public override async Task<IServiceResponse<IEnumerable<ChargeNumberViewModel>>> Handle(GetWithPaginationQuery<ChargeNumberViewModel> request, CancellationToken cancellationToken)
        {
            var user = _accessor.HttpContext?.User;
            // A null repository result becomes an empty sequence, so the loop and the paging step
            // still run and return an empty page.
            var chargeNumbers = await _unitOfWork.Repository<Data.Models.ChargeNumber>().GetAll(true) ?? Enumerable.Empty<Data.Models.ChargeNumber>();
            var listOfChargeNumbers = new List<ChargeNumberViewModel>();
            foreach (var cn in chargeNumbers)
            {
                if (ChargeNumberUtilities.CanUserViewChargeNumber(user, cn))
                    listOfChargeNumbers.Add(_mapper.Map<ChargeNumberViewModel>(cn));
            }
            // Paging comes after filtering, so hidden rows never take a slot on a page; a null
            // PageSize is passed on as 0 by GetValueOrDefault.
            return ServiceResponse<IEnumerable<ChargeNumberViewModel>>.Success(listOfChargeNumbers.AsQueryable().ToPaginatedList(request.CurrentPage, request.PageSize.GetValueOrDefault()));
        }
    }
}
