/*
 * Loads one timesheet by id together with its messages and their owners, its owner, status, and
 * its records' tasks and projects. Access is checked only after the row is loaded. A
 * CanReadTimesheet holder may read it when its DataKey starts with their DataKey claim; anyone
 * else may read it only if they own it. Each denial gives the same NotFound response as a missing
 * id. Exceptions become failure responses.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.ModelService.UserService;
using PELSATRA.Repositories;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries
{
    internal class OldGetByIdHandler : GetByIdQueryHandler<Timesheet, Timesheet>
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly IUserService _userService;

        public OldGetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IUserService userService, IHttpContextAccessor httpContextAccessor) 
            : base(unitOfWork, mapper)
        {
            _userService = userService;
            _accessor = httpContextAccessor;            
        }

        public override async Task<IServiceResponse<Timesheet>> Handle(GetByIdQuery<Timesheet> request, CancellationToken cancellationToken)
        {
            try
            {
                // Records is included twice so that each project's Status and LaborChargeNumber
                // are both loaded.
                var entity = await _unitOfWork.Repository<Timesheet>().Entities
                    .Where(e => e.Id == request.Id)
                    .Include(e => e.Messages).ThenInclude(e => e.Owner)
                    .Include(e => e.Owner)
                    .Include(e => e.Records).ThenInclude(e => e.Task).ThenInclude(e => e.Project).ThenInclude(e => e.Status)
                    .Include(e => e.Records).ThenInclude(e => e.Task).ThenInclude(e => e.Project).ThenInclude(e => e.LaborChargeNumber)
                    .Include(e => e.Status)
                    .FirstOrDefaultAsync();
                // A missing id skips all permission work and falls through to NotFound.
                if (entity != null)
                {
                    // The user is read only once a timesheet exists, so a null HttpContext fails
                    // only for ids that are found.
                    var user = _accessor.HttpContext?.User ?? throw new Exception("User is null");
                    var permissionClaim = user.Claims.FirstOrDefault(c => c.Type == "Permissions");
                    // More than one DataKey claim makes SingleOrDefault throw, which the catch
                    // turns into a failure response.
                    var datakeyClaim = user.Claims.SingleOrDefault(c => c.Type == "DataKey");
                    if (user.HasPermission(Nucleus.Authorization.Permissions.CanReadTimesheet))
                    {
                        if (datakeyClaim is not null)
                        {                            
                            // The "== true" turns a null DataKey into false. With claim "A1", key
                            // "A1B" passes, while key "B1" or null falls through to NotFound.
                            if (entity.DataKey?.StartsWith(datakeyClaim.Value) == true)
                            {
                                return ServiceResponse<Timesheet>.Success(entity);
                            }
                        }
                    }
                    else
                    {
                        // Callers without CanReadTimesheet are resolved by email to a stored user.
                        // If none is found, they get NotFound.
                        var claims = user.GetUserClaims();
                        var existingUser = (await _userService.Get(new ModelRequest<string> { Value = claims.Email }))?.Result;
                        if (existingUser is not null)
                        {
                            // Ownership is the only rule here: OwnerId must equal the resolved
                            // user's Id.
                            if (entity.OwnerId == existingUser.Id)
                            {
                                return ServiceResponse<Timesheet>.Success(entity);
                            }
                        }
                    }
                }
                // Missing rows and denied access share this response, so callers cannot tell them
                // apart.
                return ServiceResponse<Timesheet>.NotFound<Timesheet>();
            }
            catch (Exception e)
            {
                // Query errors and the thrown user or claim exceptions are all reported here as
                // failures.
                return ServiceResponse<Timesheet>.Failure(e);
            }
        }
    }
}
