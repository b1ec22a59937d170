using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Authentication;

public static class ClaimsPrincipalExtensions
{
    /// <summary>The identity of the signed-in user, as the sign-in put it in the claims.</summary>
    public static UserClaims GetUserClaims(this ClaimsPrincipal principal) => new()
    {
        Email = principal.FindFirst(ClaimTypes.Email)?.Value ?? principal.FindFirst("email")?.Value ?? "",
        FirstName = principal.FindFirst(ClaimTypes.GivenName)?.Value ?? "",
        LastName = principal.FindFirst(ClaimTypes.Surname)?.Value ?? ""
    };

    public class UserClaims
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
