/*
 * Fetches a single user entity by id from the repository and returns it unmapped.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Users.Queries;

internal class OldGetByIdQuery : GetByIdQueryHandler<User, User>
{
    public OldGetByIdQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    { }

    public override async Task<IServiceResponse<User>> Handle(GetByIdQuery<User> request, CancellationToken cancellationToken)
    {
        try
        {
            // GetById receives the id and true. A null result becomes a NotFound response, and
            // exceptions become a failure response.
            var user = await _unitOfWork.Repository<User>().GetById(request.Id, true);
            if (user is not null)
                return ServiceResponse<User>.Success(user);
            else
                return ServiceResponse<User>.NotFound<User>();
        }
        catch (Exception e)
        {
            return ServiceResponse<User>.Failure(e);
        }
    }
}
