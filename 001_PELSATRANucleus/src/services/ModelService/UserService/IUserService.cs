/*
 * User lookups by string and get-or-create, in view model and entity forms. UpdateAuthContextEmail
 * replaces an old email with a new one.
 */
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Utilities;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Services.ModelService.UserService;

public interface IUserService : IModelService<User>
{
    ValueTask<IServiceResponse<UserViewModel>> Get(IModelRequest<string> request);

    ValueTask<IServiceResponse<User>> OldGet(IModelRequest<string> request);

    ValueTask<IServiceResponse<UserViewModel>> GetOrCreateUser(IModelRequest request);

    ValueTask<IServiceResponse<User>> OldGetOrCreateUser(IModelRequest request);

    /// <summary>
    /// Argument order matters: the old email comes first, then the new one.
    /// </summary>
    ValueTask UpdateAuthContextEmail(string oldEmail, string newEmail);
}
