/*
 * Lists timesheets visible to the current HTTP user. The entities come with their owner, status,
 * records, and each record's task and project, including the project's status and labor charge
 * number. A caller with CanReadTimesheet sees every timesheet whose DataKey starts with their
 * DataKey claim. Any other caller sees only the timesheets they own, matched by looking up their
 * email through the user service. Every exception is turned into a failure response instead of
 * escaping.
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
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries
{
    internal class OldGetAllHandler : GetAllQueryHandler<Timesheet, Timesheet>
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly IUserService _userService;

        public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IUserService userService, IHttpContextAccessor httpContextAccessor)
            : base(unitOfWork, mapper)
        {
            _userService = userService;
            _accessor = httpContextAccessor;            
        }

        public override async Task<IServiceResponse<IEnumerable<Timesheet>>> Handle(GetAllQuery<Timesheet> request, CancellationToken cancellationToken)
        {
            try
            {
                var viewModels = Enumerable.Empty<Timesheet>();
                // A missing HttpContext throws here, and the catch below reports it as a failure
                // response.
                var user = _accessor.HttpContext?.User ?? throw new Exception("User is null");
                var permissionClaim = user.Claims.FirstOrDefault(c => c.Type == "Permissions");
                // SingleOrDefault throws if the principal carries more than one DataKey claim,
                // which also ends as a failure response.
                var datakeyClaim = user.Claims.SingleOrDefault(c => c.Type == "DataKey");

                // Records is included twice so that both the project's Status and its
                // LaborChargeNumber are loaded. AsNoTracking keeps these read-only results out of
                // the change tracker.
                var entities = _unitOfWork.Repository<Timesheet>().Entities.AsNoTracking()
                    .Include(e => e.Owner)
                    .Include(e => e.Records).ThenInclude(e => e.Task).ThenInclude(e => e.Project).ThenInclude(e => e.Status)
                    .Include(e => e.Records).ThenInclude(e => e.Task).ThenInclude(e => e.Project).ThenInclude(e => e.LaborChargeNumber)
                    .Include(e => e.Status);
                if (user.HasPermission(Nucleus.Authorization.Permissions.CanReadTimesheet))
                {
                    // A CanReadTimesheet holder without a DataKey claim gets an empty list
                    // reported as success, not an error.
                    if(datakeyClaim != null)
                    {
                        // Prefix match on DataKey: a claim "A1" admits keys "A1" and "A1B" but not
                        // "B1". Rows with a null DataKey are never returned.
                        viewModels = await entities.Where(x => x.DataKey != null && x.DataKey.StartsWith(datakeyClaim.Value)).ToListAsync();
                    }
                }
                else
                {
                    // Without CanReadTimesheet, the caller's email from their claims is resolved
                    // to a stored user, and results are limited to timesheets whose OwnerId
                    // matches that user.
                    var claims = user.GetUserClaims();
                    var existingUser = (await _userService.Get(new ModelRequest<string> { Value = claims.Email }))?.Result;
                    if (existingUser is not null)
                    {                        
                        viewModels = await entities.Where(t => t.OwnerId == existingUser.Id).ToListAsync();
                    }                    
                }
                // If no branch filled the list, this is still a success with zero timesheets.
                return ServiceResponse<IEnumerable<Timesheet>>.Success(viewModels);
            }
            catch (Exception e)
            {
                return ServiceResponse<IEnumerable<Timesheet>>.Failure(e);
            }            
        }
    }
}
