/*
 * Looks up application users by email and creates them on demand from the signed-in principal's
 * claims. Get sends a GetByEmailQuery through the mediator and stamps a data key, worked out from
 * the authorization context, onto the found user; OldGet returns the query result without that
 * step. GetOrCreateUser and OldGetOrCreateUser read the email and names from the current HTTP
 * user, return the repository user with that email, or add a new one, and turn any exception into
 * a failure response. UpdateAuthContextEmail moves a user's authorization rows from an old email
 * to a new one.
 */
using AutoMapper;

using MediatR;

using Microsoft.AspNetCore.Http;

using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Users.Queries.GetByEmail;

using PELSATRA.Repositories;

using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using User = PELSATRA.Nucleus.Data.Models.User;

namespace PELSATRA.Nucleus.Services.ModelService.UserService
{
    public class UserService : ModelService<User>, IUserService
    {
        private readonly IHttpContextAccessor _accessor;
        private readonly IAuthorizeDbContext _authContext;
        private readonly IMapper _mapper;
        private readonly IRepository<User> _repository;

        public UserService(IMediator mediator, IAuthorizeDbContext authContext, IHttpContextAccessor accessor, IMapper mapper, IRepository<User> repository) : base(mediator)
        {
            _accessor = accessor;
            _authContext = authContext;
            _mapper = mapper;
            _repository = repository;
        }

        /// <summary>
        /// The data key is worked out only when the query returns a user, so a missing user or null
        /// response is passed back unchanged rather than throwing. A fresh CalcDataKey is built on
        /// each call over the shared authorization context.
        /// </summary>
        public async ValueTask<IServiceResponse<UserViewModel>> Get(IModelRequest<string> request)
        {
            var keyCalc = new CalcDataKey(_authContext);

            var r = await _mediator.Send(new GetByEmailQuery(request.Value));

            if (r?.Result != null)
            {
                r.Result.DataKey = keyCalc.CalcDataKeyForUser(r.Result.Email);
            }

            return r;
        }

        public async ValueTask<IServiceResponse<User>> OldGet(IModelRequest<string> request)
        {
            var r = await _mediator.Send(new OldGetByEmailQuery(request.Value));
            return r;
        }

        public async ValueTask<IServiceResponse<UserViewModel>> GetOrCreateUser(IModelRequest request)
        {
            // Application Data holds users, so add
            // user entry if necessary
            try
            {
                // A null HttpContext throws a NullReferenceException here, which the catch below
                // turns into a Failure response just like the explicit null-user case.
                var principal = _accessor.HttpContext.User;

                if (principal == null)
                {
                    throw new Exception("User is null");
                }

                var claims = principal.GetUserClaims();

                // The first user whose Email equals the claim email wins; with no match a new user
                // is built from the claims, so a second request with the same email finds this row
                // instead of adding another.
                var user = (await _repository.GetAll(true)).FirstOrDefault(u => u.Email == claims.Email);

                if (user == null)
                {
                    var newUser = new User
                    {
                        Email = claims.Email,
                        FirstName = claims.FirstName,
                        LastName = claims.LastName
                    };

                    await _repository.Add(newUser);
                    // The view model is mapped from the entity after Add has completed, so
                    // whatever Add sets on it is included.
                    return ServiceResponse<UserViewModel>.Success(_mapper.Map<UserViewModel>(newUser));
                }
                else
                {
                    return ServiceResponse<UserViewModel>.Success(_mapper.Map<UserViewModel>(user));
                }
            }
            catch (Exception ex)
            {
                return ServiceResponse<UserViewModel>.Failure(ex);
            }
        }
        /// <summary>
        /// Same lookup-or-create flow as GetOrCreateUser, but hands back the entity itself instead
        /// of a mapped view model.
        /// </summary>
        public async ValueTask<IServiceResponse<User>> OldGetOrCreateUser(IModelRequest request)
        {
            // Application Data holds users, so add
            // user entry if necessary
            try
            {
                var principal = _accessor.HttpContext.User;

                if (principal == null)
                {
                    throw new Exception("User is null");
                }

                var claims = principal.GetUserClaims();

                var user = (await _repository.GetAll(true)).FirstOrDefault(u => u.Email == claims.Email);

                if (user == null)
                {
                    var newUser = new User
                    {
                        Email = claims.Email,
                        FirstName = claims.FirstName,
                        LastName = claims.LastName
                    };

                    await _repository.Add(newUser);
                    return ServiceResponse<User>.Success(newUser);
                }
                else
                {
                    return ServiceResponse<User>.Success(user);
                }
            }
            catch (Exception ex)
            {
                return ServiceResponse<User>.Failure(ex);
            }
        }

        /// <summary>
        /// A null old email returns without touching anything; the new email is written as given,
        /// even if null. Each table is saved on its own, so if a later save throws, the earlier
        /// tables already carry the new email while the rest keep the old one.
        /// </summary>
        public async ValueTask UpdateAuthContextEmail(string oldEmail, string newEmail)
        {
            if (oldEmail == null)
            {
                return;
            }

            // ToList loads the matching rows first, so ForEach changes tracked entities that the
            // save below writes back.
            _authContext.DataAccess.Where(da => da.UserEmail == oldEmail).ToList().ForEach(da => da.UserEmail = newEmail);

            await _authContext.SaveChangesAsync();

            _authContext.FeaturesForUsers.Where(f => f.UserEmail == oldEmail).ToList().ForEach(f => f.UserEmail = newEmail);

            await _authContext.SaveChangesAsync();

            _authContext.UserToRoles.Where(u => u.UserEmail == oldEmail).ToList().ForEach(u => u.UserEmail = newEmail);

            await _authContext.SaveChangesAsync();
        }
    }
}
