/*
 * Returns one timesheet record by id if the current user may read it. The caller is resolved from
 * the HTTP context to a User row by email claim, in the same way as the GetAll handler. The record
 * is then traced through its task to its project, and if either cannot be found the request fails
 * with a generic PermissionsException. Otherwise the record is returned when the user holds
 * CanReadTimesheet or owns its timesheet, and a PermissionsException naming that permission is
 * thrown when neither holds. Every exception is turned into a failure response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.TimesheetRecords.Queries
{
    class GetByIdHandler : GetByIdQueryHandler<Data.Models.TimesheetRecord, Data.ViewModels.TimesheetRecordViewModel>
    {
        protected readonly IHttpContextAccessor _accessor;
        public GetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork, mapper)
        {
            _accessor = accessor;
        }
        public override async Task<IServiceResponse<Data.ViewModels.TimesheetRecordViewModel>> Handle(GetByIdQuery<Data.ViewModels.TimesheetRecordViewModel> request, CancellationToken cancellationToken)
        {
            try
            {
                ClaimsPrincipal? user = this._accessor.HttpContext?.User;
                if (user is null) { throw new Exception("User not found"); }
                ClaimsPrincipalExtensions.UserClaims userClaim = user.GetUserClaims();
                Data.Models.User? currentUser = await _unitOfWork
                    .Repository<Data.Models.User>()
                    .Entities
                    .AsNoTracking().FirstOrDefaultAsync(u => u.Email == userClaim.Email);
                if (currentUser is null) { throw new Exception("User not found"); }
                Data.Models.TimesheetRecord? record = await _unitOfWork
                    .Repository<Data.Models.TimesheetRecord>()
                    .GetById(request.Id);
                Data.Models.BaseTask? task = await _unitOfWork
                    .Repository<Data.Models.BaseTask>()
                    .GetById(record?.TaskId ?? 0, true);
                if (task != null)
                {
                    var project = await _unitOfWork
                        .Repository<Data.Models.Project>()
                        .GetById(task.ProjectId, true);
                    if (project != null)
                    {
                        await _unitOfWork
                            .Repository<Data.Models.Timesheet>()
                            .GetById(record?.TimesheetId ?? 0);
                        var permission = Permissions.CanReadTimesheet;
                        // Ownership is read through the record's Timesheet navigation; if that is
                        // null the comparison is false, so only the permission grants access.
                        if (user.HasPermission(permission) ||
                            record?.Timesheet?.OwnerId == currentUser.Id)
                        {
                            return ServiceResponse<Data.ViewModels.TimesheetRecordViewModel>.Success(
                                this._mapper.Map<Data.ViewModels.TimesheetRecordViewModel>(record));
                        }
                        // Reached when the task and project exist but the user has neither
                        // CanReadTimesheet nor ownership; the exception names the missing
                        // permission.
                        throw new PermissionsException(permission);
                    }
                }
                // Reached when the record, task or project could not be found, so that case gives
                // the same generic permissions error.
                throw new PermissionsException($"User doesn't have the correct permissions.");
            }
            catch (Exception ex)
            {
                return ServiceResponse<Data.ViewModels.TimesheetRecordViewModel>.Failure(ex);
            }
        }
    }
}
