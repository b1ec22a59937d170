/*
 * Returns one page of timesheet records that the signed-in user may see, mapped to view models and
 * wrapped in a service response. The caller is found from the request's claims and matched to a
 * stored user by email. Every record is then loaded, and its timesheet, task and project are
 * looked up one at a time. Records are dropped if their task or project is missing, or if the
 * caller lacks the timesheet-read permission and does not own the timesheet. Paging happens in
 * memory after this filtering, and any exception becomes a failure response.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Queries
{
    class GetWithPaginationHandler : GetWithPaginationQueryHandler<Data.Models.TimesheetRecord, Data.ViewModels.TimesheetRecordViewModel>
    {
        protected readonly IHttpContextAccessor _accessor;
        public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }
        public override async Task<IServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>> Handle(GetWithPaginationQuery<Data.ViewModels.TimesheetRecordViewModel> request, CancellationToken cancellationToken)
        {
            try
            {
                // There is no user when there is no current HTTP context, for example outside a
                // request.
                ClaimsPrincipal? user = this._accessor.HttpContext?.User;
                if (user is null) { throw new Exception("User not found"); }
                ClaimsPrincipalExtensions.UserClaims userClaim = user.GetUserClaims();
                // A claim email that matches no user ends at the second "User not found" throw.
                Data.Models.User? currentUser = await _unitOfWork
                    .Repository<Data.Models.User>()
                    .Entities
                    .AsNoTracking().FirstOrDefaultAsync(u => u.Email == userClaim.Email);
                if (currentUser is null) { throw new Exception("User not found"); }
                var records = await _unitOfWork
                    .Repository<Data.Models.TimesheetRecord>()
                    .GetAll(true);
                // A null result from GetAll becomes an empty sequence, so the handler returns an
                // empty page instead of failing.
                records ??= Enumerable.Empty<Data.Models.TimesheetRecord>();
                List<Data.Models.TimesheetRecord> recordsToReturn = new();

                foreach (var record in records)
                {
                    // A missing timesheet is not skipped. Its null OwnerId fails the ownership
                    // test, so only permission holders see such a record.
                    var timesheet = await _unitOfWork
                        .Repository<Data.Models.Timesheet>()
                        .Entities
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.Id == record.TimesheetId);

                    var task = await _unitOfWork
                        .Repository<Data.Models.BaseTask>()
                        .Entities
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.Id == record.TaskId);

                    if (task is null) continue;

                    var project = await _unitOfWork
                        .Repository<Data.Models.Project>()
                        .Entities
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p => p.Id == task.ProjectId);

                    if (project is null) continue;

                    // For example, a caller without the permission whose Id is 7 keeps only
                    // records whose timesheet has OwnerId 7.
                    if (!user.HasPermission(Permissions.CanReadTimesheet) &&
                        !(timesheet?.OwnerId == currentUser.Id)
                        ) continue;

                    recordsToReturn.Add(record);
                }

                // A null PageSize is passed on as 0.
                return ServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>.Success(
                    _mapper.ProjectTo<Data.ViewModels.TimesheetRecordViewModel>(recordsToReturn.AsQueryable()).ToPaginatedList(request.CurrentPage, request.PageSize.GetValueOrDefault()));
            }
            catch (Exception ex)
            {
                return ServiceResponse<IEnumerable<Data.ViewModels.TimesheetRecordViewModel>>.Failure(ex);
            }
        }
    }
}
