/*
 * Reads and writes browser local or session storage through a JavaScript module, encrypting each
 * stored string with IEncryptionService on the way in and decrypting it on the way out.
 * WaitForReference imports the module on first use and keeps it, and DisposeAsync releases it.
 * Object values are turned into JSON before encryption and parsed back by Get<T>, so a key written
 * with one overload should be read with the matching one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Newtonsoft.Json;

namespace PELSATRA.Nucleus.Client.UI.Services;

public class BrowserStorageService : IBrowserStorageService, IAsyncDisposable
{
    private readonly IEncryptionService _encryptionService;
    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Never reassigned, so the encryption branches in Get and Set always run.
    /// </summary>
    private readonly bool _shouldEncrypt = true;
    /// <summary>
    /// Starts uncreated. WaitForReference replaces it with a Lazy already holding the imported
    /// module, and IsValueCreated is the flag that shows whether the import has happened.
    /// </summary>
    private Lazy<IJSObjectReference> _accessorJsRef = new();

    public BrowserStorageService(IEncryptionService encryptionService, IJSRuntime jsRuntime)
    {
        _encryptionService = encryptionService;
        _jsRuntime = jsRuntime;
    }

    public async ValueTask Clear(bool localStorage = true)
    {
        await WaitForReference();

        await this._accessorJsRef.Value.InvokeVoidAsync(localStorage ? "ClearLocalStorage" : "ClearSessionStorage");
    }

    public async ValueTask<string> Get(string key, bool localStorage = true)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        await WaitForReference();

        var result = await this._accessorJsRef.Value.InvokeAsync<string>(localStorage ? "GetLocalStorage" : "GetSessionStorage", key);

        // A missing or empty entry returns an empty string without calling Decrypt, which throws
        // on empty input in EncryptionService.
        if (string.IsNullOrEmpty(result))
        {
            return "";
        }

        if (_shouldEncrypt)
        {
            return await _encryptionService.Decrypt(result);
        }

        return result;
    }

    public async ValueTask<T> Get<T>(string key, bool localStorage = true)
    {
        var data = await this.Get(key, localStorage);
        // A missing key gives default(T), for example null for a class or 0 for int, instead of a
        // JSON parse error.
        if (string.IsNullOrEmpty(data))
        {
            return default(T);
        }
        
        return JsonConvert.DeserializeObject<T>(data);            
    }

    public async ValueTask Remove(string key, bool localStorage = true)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        await WaitForReference();

        await this._accessorJsRef.Value.InvokeVoidAsync(localStorage ? "RemoveLocalStorage" : "RemoveSessionStorage", key);
    }

    public async ValueTask Set(string key, string value, bool localStorage = true)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        // Empty values are rejected here, and Encrypt rejects them as well. Use Remove to clear a
        // key.
        if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(nameof(value));

        var valueToSave = "";

        if (_shouldEncrypt)
        {
            valueToSave = await _encryptionService.Encrypt(value);
        }
        else
        {
            valueToSave = value;
        }

        await WaitForReference();

        await this._accessorJsRef.Value.InvokeVoidAsync(localStorage ? "SetLocalStorage" : "SetSessionStorage", key, valueToSave);
    }

    public async ValueTask Set(string key, Object value, bool localStorage = true)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

        if (value == null) throw new ArgumentNullException(nameof(value));

        var data = JsonConvert.SerializeObject(value);
        await Set(key, data, localStorage);
    }

    private async Task WaitForReference()
    {
        if (!_accessorJsRef.IsValueCreated)
        {
            var module =
                await _jsRuntime.InvokeAsync<IJSObjectReference>("import",
                    "./_content/PELSATRA.Nucleus.Client.UI/js/storageaccessor.js");

            _accessorJsRef = new(module);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_accessorJsRef.IsValueCreated)
        {
            await _accessorJsRef.Value.DisposeAsync();
        }
    }
}
