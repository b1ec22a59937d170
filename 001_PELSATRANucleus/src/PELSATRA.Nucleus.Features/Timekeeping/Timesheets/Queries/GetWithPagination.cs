/*
 * Returns one page of timesheets as view models, picking rows by the current user's claims. A user
 * with CanReadTimesheet sees timesheets whose DataKey starts with their DataKey claim. Any other
 * user sees only the timesheets they own, found by looking up their user record by email through
 * IUserService. When neither path finds data, an empty sequence is returned as success.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries;

internal class GetWithPaginationHandler : GetWithPaginationQueryHandler<Timesheet, TimesheetViewModel>
{
    private readonly IHttpContextAccessor _accessor;
    private readonly IUserService _userService;
    public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper,IUserService userService, IHttpContextAccessor httpContextAccessor) : base(unitOfWork, mapper)
    {
        _userService = userService;
        _accessor = httpContextAccessor;
    }

    public async override Task<IServiceResponse<IEnumerable<TimesheetViewModel>>> Handle(GetWithPaginationQuery<TimesheetViewModel> request,
        CancellationToken cancellationToken)
    {
        try
        {
            // This empty default is returned when a reader has no DataKey claim or the email
            // lookup finds no user, giving success with no items rather than failure.
            var viewModels = Enumerable.Empty<TimesheetViewModel>();

            var user = _accessor.HttpContext?.User;
            if (user is null)
            {
                // The catch below turns this into a failure response.
                throw new Exception("User is null");
            }

            var permission = user.Claims.FirstOrDefault(c => c.Type == CustomClaimTypes.Permissions);
            // SingleOrDefault throws if the user carries more than one DataKey claim, and that
            // also ends as a failure response.
            var datakeyClaim = user.Claims.SingleOrDefault(c => c.Type == CustomClaimTypes.DataKey);

            var entities = _unitOfWork.Repository<Timesheet>().Entities;

            if (user.HasPermission(Permissions.CanReadTimesheet))
            {
                if (datakeyClaim is not null)
                {
                    // The match is by prefix: a claim value "A1" matches DataKeys "A1" and "A1B"
                    // but not "A2".
                    viewModels = entities.Where(x => x.DataKey.StartsWith(datakeyClaim.Value)).ProjectTo<TimesheetViewModel>(_mapper.ConfigurationProvider).ToPaginatedList(request.CurrentPage, request.PageSize.GetValueOrDefault());
                }
            }
            else
            {
                var claims = user.GetUserClaims();

                // A null response and a null Result are both treated as no user.
                var getUser = await _userService.Get(new ModelRequest<string>() { Value = claims.Email });
                var existingUser = getUser?.Result;
                if (existingUser is not null)
                {
                    viewModels = entities
                        .Where(t => t.OwnerId == existingUser.Id).ProjectTo<TimesheetViewModel>(_mapper.ConfigurationProvider).ToPaginatedList(request.CurrentPage, request.PageSize.GetValueOrDefault());
                }
            }

            return ServiceResponse<IEnumerable<TimesheetViewModel>>.Success(viewModels);
        }
        catch (Exception ex)
        {
            return ServiceResponse<IEnumerable<TimesheetViewModel>>.Failure(ex);
        }
    }
}
