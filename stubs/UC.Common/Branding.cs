// Stand-in for the host's SDK (UC.Common): branding, the string settings that the host sets.
using System.Collections.Concurrent;

namespace UC.Common.Branding;

public class Branding
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public static Branding Current { get; } = new();

    /// <summary>Null when the key is not set.</summary>
    public string GetString(string key) => _values.TryGetValue(key, out var value) ? value : null;

    public string TryGetStringOrDefault(string key, string defaultValue) => GetString(key) ?? defaultValue;

    public void SetString(string key, string value) => _values[key] = value;

    public static class Login
    {
        public static BrandingValue WebsocketServer { get; } = new("LoginWebsocketServerString");
    }
}

public class BrandingValue
{
    private readonly string _key;

    public BrandingValue(string key)
    {
        _key = key;
    }

    public string Value => Branding.Current.GetString(_key);
}
