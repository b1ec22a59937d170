/*
 * Looks up a user by email, loading Status, and returns the User entity itself rather than a view
 * model.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Users.Queries.GetByEmail;

internal class OldGetByEmailQueryHandler : IRequestHandler<OldGetByEmailQuery, IServiceResponse<User>>
{
    private readonly IUnitOfWork _unitOfWork;

    public OldGetByEmailQueryHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<IServiceResponse<User>> Handle(OldGetByEmailQuery request, CancellationToken cancellationToken)
    {
        // The null-forgiving operator only silences the compiler, so Result is null when no user
        // has the email. Exceptions from the query propagate to the caller.
        return new ServiceResponse<User>()
        {
            Result = (await _unitOfWork.Repository<User>()
                .Entities
                .Include(e => e.Status)
                .FirstOrDefaultAsync(u => u.Email == request.Email, cancellationToken))!
        };
    }
}
