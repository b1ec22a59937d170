/*
 * Two requests that look up a user by email, one returning a view model and one the entity.
 */
namespace PELSATRA.Nucleus.Features.Users.Queries.GetByEmail;

public record GetByEmailQuery(string Email) : IRequest<IServiceResponse<UserViewModel>>;

public record OldGetByEmailQuery(string Email) : IRequest<IServiceResponse<User>>;
