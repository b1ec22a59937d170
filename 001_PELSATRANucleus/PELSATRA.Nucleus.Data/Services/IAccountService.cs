using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Services;

/// <summary>The signed-in user's account.</summary>
public interface IAccountService
{
    /// <summary>The signed-in user, or null when no one is signed in.</summary>
    ValueTask<UserViewModel> GetCurrentUser();
}
