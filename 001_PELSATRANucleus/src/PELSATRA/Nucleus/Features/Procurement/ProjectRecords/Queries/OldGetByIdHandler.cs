/*
 * Returns one project record by id, but only if the current user may view it. The caller is
 * resolved the same way as in the listing handler: by matching the email claim across all users.
 * An unknown id, a record without a Task and a denied view all produce the same failure response,
 * with no exception and an empty message.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Queries;

namespace PELSATRA.Nucleus.Features.Procurement.ProjectRecords.Queries;

internal class OldGetByIdHandler : GetByIdQueryHandler<ProjectRecord, ProjectRecord>
{
    private readonly IHttpContextAccessor _accessor;

    public OldGetByIdHandler(IUnitOfWork unitOfWork, IMapper mapper, IHttpContextAccessor accessor) : base(unitOfWork,
        mapper)
    {
        _accessor = accessor;
    }

    public override async Task<IServiceResponse<ProjectRecord>> Handle(GetByIdQuery<ProjectRecord> request,
        CancellationToken cancellationToken)
    {
        try
        {
            ClaimsPrincipal? user = _accessor.HttpContext?.User;
            if (user == null)
            {
                throw new Exception("User is null");
            }

            var userDetails = user.GetUserClaims();

            IEnumerable<User> allUsers =
                await _unitOfWork.Repository<User>()
                    .GetAll(asNoTracking: true);
            // The first user whose email equals the claim's email is taken; no match throws, and
            // the catch block turns that into a failure response.
            User? currentUser = allUsers.FirstOrDefault(u => u.Email == userDetails.Email);
            if (currentUser == null)
            {
                throw new Exception("Current user is null");
            }

            ProjectRecord? record =
                await _unitOfWork.Repository<ProjectRecord>()
                    .GetById(request.Id, asNoTracking: true);
            // The null-conditional covers an unknown id, so a missing record falls through to the
            // failure below without throwing.
            if (record?.Task != null && record.CanViewProjectRecord(currentUser, user))
            {
                return ServiceResponse<ProjectRecord>.Success(record);
            }

            // Not-found and not-allowed end here alike, so callers cannot tell them apart.
            return ServiceResponse<ProjectRecord>.Failure(null, "");
        }
        catch (Exception exception)
        {
            return ServiceResponse<ProjectRecord>.Failure(exception);
        }
    }
}
