namespace PELSATRA.Nucleus.Client.UI.Services;

/// <summary>Encrypts text (or an object as JSON) to Base64 and back, in the browser.</summary>
public interface IEncryptionService
{
    ValueTask<string> Encrypt(string value);

    ValueTask<string> Encrypt(object value);

    ValueTask<string> Decrypt(string value);

    ValueTask<T> Decrypt<T>(string value);
}
