/*
 * Fetches one timesheet by id and returns it only if the current HTTP user may see it, using the
 * same two rules as the list query. Permission holders need a DataKey prefix match, and all other
 * users must own the record. A missing record and a record the user may not see both yield the
 * same NotFound response, while any exception yields Failure.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries;

internal class GetByIdHandler : GetByIdQueryHandler<Timesheet, TimesheetViewModel>
{
    private readonly IHttpContextAccessor _accessor;
    private readonly IUserService _userService;
    public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IUserService userService, IHttpContextAccessor httpContextAccessor) : base(unitOfWork, mapper)
    {
        _userService = userService;
        _accessor = httpContextAccessor;
    }

    public async override Task<IServiceResponse<TimesheetViewModel>> Handle(GetByIdQuery<TimesheetViewModel> request,
        CancellationToken cancellationToken)
    {
        try
        {
            var entity = await _unitOfWork.Repository<Timesheet>().GetById(request.Id, true);

            if (entity is not null)
            {
                // The user is checked only after the record is found, so an unknown id returns
                // NotFound even when there is no HTTP user.
                var user = _accessor.HttpContext?.User;
                if (user is null)
                {
                    throw new Exception("User is null");
                }

                var datakeyClaim = user.Claims.SingleOrDefault(c => c.Type == CustomClaimTypes.DataKey);
                if (user.HasPermission(Permissions.CanReadTimesheet))
                {
                    if (datakeyClaim is not null)
                    {
                        // The ordinal comparison makes the prefix check exact for case and
                        // culture. A null DataKey gives false and falls through to NotFound
                        // instead of throwing.
                        if (entity.DataKey?.StartsWith(datakeyClaim.Value, StringComparison.Ordinal) ?? false)
                            return ServiceResponse<TimesheetViewModel>.Success(_mapper.Map<TimesheetViewModel>(entity));
                    }
                }
                else
                {
                    var claims = user.GetUserClaims();

                    // An email with no matching account leaves existingUser null, which falls
                    // through to NotFound.
                    var getUser = await _userService.Get(new ModelRequest<string>() { Value = claims.Email });
                    var existingUser = getUser?.Result;

                    if (existingUser is not null && entity.OwnerId == existingUser.Id)
                        return ServiceResponse<TimesheetViewModel>.Success(_mapper.Map<TimesheetViewModel>(entity));
                }
            }

            return ServiceResponse<TimesheetViewModel>.NotFound<Timesheet>();
        }
        catch (Exception ex)
        {
            return ServiceResponse<TimesheetViewModel>.Failure(ex);
        }
    }
}
