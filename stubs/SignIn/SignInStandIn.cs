// Stand-in for the organisation's identity provider, which is not rebuilt. It signs in whoever gives an
// email address, with no password, in an ASP.NET Core cookie that carries the claims the identity provider
// would give (email, name identifier, given name and surname, the names taken from the address), and signs
// out. Everything after that — permissions, data keys, the user's row — is the application's own.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace SignIn;

public static class SignInStandIn
{
    public const string LoginPath = "/account/login";
    public const string LogoutPath = "/account/logout";

    /// <summary>Cookie authentication whose challenges answer 401/403 instead of redirecting, as an API wants.</summary>
    public static AuthenticationBuilder AddSignInStandIn(this IServiceCollection services) =>
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.Cookie.Name = "Nucleus.SignIn";
                options.Events.OnRedirectToLogin = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
            });

    /// <summary>POST <see cref="LoginPath"/> (form fields email, returnUrl) and POST <see cref="LogoutPath"/>.</summary>
    public static void MapSignInStandIn(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost(LoginPath, async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var email = form["email"].ToString().Trim();
            if (!IsEmail(email))
            {
                return Results.BadRequest("An email address is needed to sign in.");
            }

            var (givenName, surname) = NamesOf(email);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, email),
                new Claim(ClaimTypes.Email, email),
                new Claim(ClaimTypes.Name, email),
                new Claim(ClaimTypes.GivenName, givenName),
                new Claim(ClaimTypes.Surname, surname)
            }, CookieAuthenticationDefaults.AuthenticationScheme);
            await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
            return Results.LocalRedirect(LocalUrl(form["returnUrl"].ToString(), context));
        }).DisableAntiforgery();

        endpoints.MapPost(LogoutPath, async (HttpContext context) =>
        {
            await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.LocalRedirect("/");
        }).DisableAntiforgery();
    }

    private static bool IsEmail(string email) => email.Length > 2 && email.IndexOf('@') > 0 && email.IndexOf('@') < email.Length - 1;

    /// <summary>"jane.doe@example.com" gives "Jane" and "Doe".</summary>
    private static (string GivenName, string Surname) NamesOf(string email)
    {
        var parts = email[..email.IndexOf('@')].Split(new[] { '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..])
            .ToList();
        return (parts.FirstOrDefault() ?? "", string.Join(" ", parts.Skip(1)));
    }

    /// <summary>The return address when it is one of this site's, else the site's root.</summary>
    private static string LocalUrl(string returnUrl, HttpContext context)
    {
        if (Uri.TryCreate(returnUrl, UriKind.Absolute, out var absolute))
        {
            return absolute.Authority == context.Request.Host.Value ? absolute.PathAndQuery : "/";
        }

        return returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") ? returnUrl : "/";
    }
}
