/*
 * Returns the project records the current user may view. It resolves the caller's User row by
 * matching the email claim against all users. It then loads every project record without tracking
 * and keeps those that have a loaded Task and pass CanViewProjectRecord for that user and
 * principal. A missing HTTP user or an unmatched email is thrown and turned into a failure
 * response by the catch block, not returned as an empty list.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Queries;

namespace PELSATRA.Nucleus.Features.Procurement.ProjectRecords.Queries;

internal class OldGetAllHandler : GetAllQueryHandler<ProjectRecord, ProjectRecord>
{
    private readonly IHttpContextAccessor _accessor;
    public OldGetAllHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork,
        mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<IEnumerable<ProjectRecord>>> Handle(GetAllQuery<ProjectRecord> request,
        CancellationToken cancellationToken)
    {
        try
        {
            var recordsToReturn = new List<ProjectRecord>();

            ClaimsPrincipal? user = _accessor.HttpContext?.User;
            if (user == null)
            {
                throw new Exception("User is null");
            }

            var userDetails = user.GetUserClaims();

            IEnumerable<User> allUsers =
                await _unitOfWork.Repository<User>()
                    .GetAll(asNoTracking: true);
            // All users are loaded and filtered in memory by exact email equality. The first match
            // wins, so duplicate emails resolve to whichever user comes first.
            User? currentUser = allUsers.FirstOrDefault(u => u.Email == userDetails.Email);
            if (currentUser == null)
            {
                throw new Exception("Current user is null");
            }

            IEnumerable<ProjectRecord> records = await _unitOfWork.Repository<ProjectRecord>()
                .GetAll(asNoTracking: true);
            foreach (ProjectRecord record in records)
            {
                // Records without a Task are dropped before the view check runs.
                if (record.Task != null &&
                    record.CanViewProjectRecord(currentUser, user))
                {
                    recordsToReturn.Add(record);
                }
            }

            return ServiceResponse<IEnumerable<ProjectRecord>>.Success(recordsToReturn);
        }
        catch (Exception exception)
        {
            return ServiceResponse<IEnumerable<ProjectRecord>>.Failure(exception);
        }
    }
}
