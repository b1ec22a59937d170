/*
 * Looks up a user by email through MediatR, loading the user's Status, and maps the entity to a
 * UserViewModel. A FluentValidation validator defines the rules for the email in the query.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Users.Queries.GetByEmail;

internal class GetByEmailQueryHandler : IRequestHandler<GetByEmailQuery, IServiceResponse<UserViewModel>>
{
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;

    public GetByEmailQueryHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<IServiceResponse<UserViewModel>> Handle(GetByEmailQuery request, CancellationToken cancellationToken)
    {
        // FirstOrDefaultAsync yields null when no email matches, so Result holds whatever the
        // mapper makes of a null source. No failure or not-found status is set, and exceptions are
        // not caught here.
        var user = await _unitOfWork.Repository<User>()
            .Entities
            .Include(e => e.Status)
            .FirstOrDefaultAsync(u => u.Email == request.Email, cancellationToken);

        return new ServiceResponse<UserViewModel>()
        {
            Result = _mapper.Map<UserViewModel>(user)
        };
    }
}

public class GetByEmailValidator : AbstractValidator<GetByEmailQuery>
{
    public GetByEmailValidator()
    {
        // An empty email fails NotEmpty, and a non-empty one must still pass EmailAddress; each
        // rule has its own message.
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email is required.")
            .EmailAddress().WithMessage("Email is not valid.");
    }
}
