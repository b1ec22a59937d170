/*
 * Checks SessionState's permission rules and the encrypted browser storage round trip. BrowserJs
 * stands in for the browser: it answers the import call with itself, keeps local storage in a
 * dictionary, and runs every other call as a function of the client's encryption.js module under
 * Node. The storage test therefore needs node on the path and the solution file in a folder above
 * the test output.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.JSInterop;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Client.UI.Services;

namespace PELSATRA.Nucleus.Tests.Client;

/// <summary>The client's own rules the layout and the remembered view state rest on.</summary>
public class SessionAndStorageTests
{
    [Fact]
    public void A_session_grants_its_permissions_and_access_all_grants_every_role()
    {
        // A new session holds no permissions.
        var session = new SessionState();
        Assert.False(session.HasPermission(Permissions.WorkRequests));

        // These two permissions are enough for the RequestModifier role but not for TaskModifier,
        // and they do not make the session an admin.
        session.SetPermissions(new[] { Permissions.CanModifyRequest, Permissions.WorkRequests });
        Assert.True(session.HasPermissions(Roles.RequestModifier));
        Assert.False(session.HasPermissions(Roles.TaskModifier));
        Assert.False(session.IsAdmin);

        // Setting the Admin role's permissions makes IsAdmin true and also satisfies JobApprover.
        session.SetPermissions(Roles.Admin);
        Assert.True(session.IsAdmin);
        Assert.True(session.HasPermissions(Roles.JobApprover));
    }

    [Fact]
    public async Task Stored_view_state_is_encrypted_by_the_client_module_and_read_back()
    {
        var browser = new BrowserJs();
        var storage = new BrowserStorageService(new EncryptionService(browser), browser);

        await storage.Set("view", new Dictionary<string, int> { ["RequestTypeId"] = 3 });

        // The stored string does not show the key name in plain text, so the value went through
        // the encryption module before reaching local storage.
        var stored = browser.Local["view"];
        Assert.DoesNotContain("RequestTypeId", stored);
        Assert.Equal(3, (await storage.Get<Dictionary<string, int>>("view"))["RequestTypeId"]);
        await storage.Remove("view");
        // After removal, the untyped Get returns an empty string.
        Assert.Equal("", await storage.Get("view"));
    }

    /// <summary>The browser as the services see it: the storage module as a dictionary, the encryption module run in Node.</summary>
    private class BrowserJs : IJSRuntime, IJSObjectReference
    {
        /// <summary>
        /// Local storage as the services reach it: keys map to the strings they stored.
        /// </summary>
        public Dictionary<string, string> Local { get; } = new();

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            // Because import returns this same object, a service that imports a module and then
            // calls a function on it lands in this switch again. Storage names act on Local, and
            // any other name runs in the encryption module.
            object? result = identifier switch
            {
                "import" => this,
                "SetLocalStorage" => Local[(string)args![0]!] = (string)args[1]!,
                "GetLocalStorage" => Local.GetValueOrDefault((string)args![0]!),
                "RemoveLocalStorage" => Local.Remove((string)args![0]!),
                _ => await RunModule(identifier, args!)
            };
            // A result of any other type comes back as that type's default.
            return result is TValue value ? value : default!;
        }

        private static async Task<string> RunModule(string function, object?[] args)
        {
            var module = new Uri(Path.Combine(RepositoryRoot(), "002_PELSATRANucleusClientUi/PELSATRA.Nucleus.Client.UI/wwwroot/js/encryption.js")).AbsoluteUri;
            // Byte arrays become int arrays so the module receives number arrays; JsonSerializer
            // would otherwise write them as base64 strings.
            var arguments = JsonSerializer.Serialize(args.Select(a => a is byte[] bytes ? bytes.Select(b => (int)b).ToArray() : a));
            var script = $"import * as m from '{module}'; console.log(await m.{function}(...JSON.parse(process.argv[1])));";
            var node = Process.Start(new ProcessStartInfo("node", new[] { "--input-type=module", "-e", script, arguments }) { RedirectStandardOutput = true })!;
            var output = await node.StandardOutput.ReadToEndAsync();
            await node.WaitForExitAsync();
            // console.log ends its output with a newline, which is trimmed so the result matches
            // what the module function returned.
            return output.TrimEnd('\n');
        }

        private static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the folder that holds the solution file. The
            // loop has no other stop, so that file must exist in some parent folder.
            while (!File.Exists(Path.Combine(folder.FullName, "PELSATRA.Nucleus.sln")))
            {
                folder = folder.Parent!;
            }

            return folder.FullName;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
