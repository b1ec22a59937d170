/*
 * Encrypts and decrypts strings by calling encryptText and decryptText in a JavaScript module,
 * passing the key bytes with every call. The key is decoded from Base64 once, in the constructor,
 * and WaitForReference imports the module before the first interop call. The object overload of
 * Encrypt serializes to JSON first, and Decrypt<T> parses the decrypted JSON, so the two are used
 * as a pair.
 */
using System;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PELSATRA.Nucleus.Client.UI.Services;

public class EncryptionService : IEncryptionService, IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;

    private string _key = "REPLACEWITHYOURENCRYPTIONKEY0000";
    private byte[] _keyArray;

    private Lazy<IJSObjectReference> _accessorJsRef = new ();
    
    public EncryptionService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
        // Convert.FromBase64String throws FormatException if _key is not valid Base64, so a bad
        // key fails when the service is constructed rather than on first use.
        _keyArray = System.Convert.FromBase64String(_key);
    }

    public async ValueTask<T> Decrypt<T>(string value)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(nameof(value));

        await WaitForReference();
        var json = await this._accessorJsRef.Value.InvokeAsync<string>("decryptText", value, _keyArray);

        return JsonConvert.DeserializeObject<T>(json);
    }

    public async ValueTask<string> Decrypt(string value)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(nameof(value));

        await WaitForReference();
        return await this._accessorJsRef.Value.InvokeAsync<string>("decryptText", value, _keyArray);
    }

    public async ValueTask<string> Encrypt(string value)
    {
        if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(nameof(value));

        await WaitForReference();
        return  await this._accessorJsRef.Value.InvokeAsync<string>("encryptText", value, _keyArray);
    }

    public async ValueTask<string> Encrypt(Object value)
    {
        // Only null is rejected here, because any object serializes to at least a JSON literal
        // such as "{}" and so is never empty.
        if (value == null) throw new ArgumentNullException(nameof(value));

        string json = JsonConvert.SerializeObject(value);
        
        await WaitForReference();
        return await this._accessorJsRef.Value.InvokeAsync<string>("encryptText",json, _keyArray);
    }

    private async Task WaitForReference()
    {
        if (!_accessorJsRef.IsValueCreated)
        {

            var module =
                await _jsRuntime.InvokeAsync<IJSObjectReference>("import",
                    "./_content/PELSATRA.Nucleus.Client.UI/js/encryption.js");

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
