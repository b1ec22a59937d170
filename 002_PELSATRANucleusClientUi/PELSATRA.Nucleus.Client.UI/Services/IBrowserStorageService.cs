namespace PELSATRA.Nucleus.Client.UI.Services;

/// <summary>Values kept in the browser's storage, encrypted: localStorage when <c>persist</c>, else sessionStorage.</summary>
public interface IBrowserStorageService
{
    ValueTask Clear(bool persist = true);

    /// <summary>The stored text under <paramref name="key"/>, or "" when nothing is stored.</summary>
    ValueTask<string> Get(string key, bool persist = true);

    /// <summary>The stored JSON under <paramref name="key"/> read as <typeparamref name="T"/>, or the default when nothing is stored.</summary>
    ValueTask<T> Get<T>(string key, bool persist = true);

    ValueTask Remove(string key, bool persist = true);

    ValueTask Set(string key, string value, bool persist = true);

    /// <summary>Stores <paramref name="value"/> as JSON.</summary>
    ValueTask Set(string key, object value, bool persist = true);
}
