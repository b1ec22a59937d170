/*
 * Starts the real Program in memory with its database, mail pickup directory and object storage
 * pointed into a temp folder unique to each factory, and deletes that folder on dispose. SignedIn
 * posts the login form and returns a client holding the resulting cookie. Envelope and
 * HttpClientExtensions supply the {"Value": ...} request wrapper and the Succeeded, Messages and
 * Result reply shape the other test classes use.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>The server as it starts, on a database, mail folder and object store of its own.</summary>
public class NucleusFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID in "N" form, 32 hex digits without dashes, per factory, so each test class gets
    /// an empty database, mail folder and object store.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "nucleus-tests-" + Guid.NewGuid().ToString("N"));

    public string MailFolder => Path.Combine(Folder, "mail");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Created before the host starts, since SQLite creates the database file but not a missing
        // directory.
        Directory.CreateDirectory(Folder);
        // UseSetting overrides these configuration keys before Program reads them.
        builder.UseSetting("ConnectionStrings:Nucleus", $"Data Source={Path.Combine(Folder, "nucleus.db")}");
        builder.UseSetting("Email:PickupDirectory", MailFolder);
        builder.UseSetting("ObjectStorage:Root", Path.Combine(Folder, "objects"));
    }

    /// <summary>A client signed in (through the sign-in stand-in) as <paramref name="email"/>.</summary>
    public async Task<HttpClient> SignedIn(string email)
    {
        // AllowAutoRedirect is off so the login's 302 can be asserted, and HandleCookies keeps the
        // sign-in cookie for later calls.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["returnUrl"] = "/"
        }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        (await client.GetAsync("api/Account/GetCurrentUser")).EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The base dispose stops the server first so its files are no longer in use; a folder that
        // still can't be deleted is left behind instead of failing the run.
        base.Dispose(disposing);
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>The service envelope as the client reads it.</summary>
public class Envelope<T>
{
    public bool Succeeded { get; set; }
    public List<string> Messages { get; set; } = new();
    /// <summary>
    /// Holds default when the call fails, so tests read Succeeded before Result.
    /// </summary>
    public T Result { get; set; }
}

public static class HttpClientExtensions
{
    /// <summary>
    /// The status code is not checked, so 400 and 403 replies are read into an Envelope too, which
    /// the refusal tests rely on.
    /// </summary>
    public static async Task<Envelope<T>> Read<T>(this Task<HttpResponseMessage> response) =>
        (await (await response).Content.ReadFromJsonAsync<Envelope<T>>())!;

    /// <summary>
    /// Wraps the payload as {"Value": value}, the body shape the model routes expect.
    /// </summary>
    public static Task<HttpResponseMessage> PostValue<T>(this HttpClient client, string uri, T value) =>
        client.PostAsJsonAsync(uri, new { Value = value });

    public static Task<HttpResponseMessage> PutValue<T>(this HttpClient client, string uri, T value) =>
        client.PutAsJsonAsync(uri, new { Value = value });
}
