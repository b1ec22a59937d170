/*
 * Returns every user entity, unmapped, from the repository's GetAll.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Users.Queries;

internal class OldGetAllQuery : GetAllQueryHandler<User, User>
{
    public OldGetAllQuery(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    { }

    public override async Task<IServiceResponse<IEnumerable<User>>> Handle(GetAllQuery<User> request, CancellationToken cancellationToken)
    {
        try
        {
            // The true argument is passed as-is to GetAll. Any exception is turned into a failure
            // response rather than rethrown.
            return ServiceResponse<IEnumerable<User>>.Success(await _unitOfWork.Repository<User>().GetAll(true));
        }
        catch (Exception e)
        {
            return ServiceResponse<IEnumerable<User>>.Failure(e);
        }
    }
}
