// Stand-in for the host's SDK (UC.Common): user preferences, kept in memory by key and tag.
using System.Collections.Concurrent;

namespace UC.Common.Preferences;

public class Preferences
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public static Preferences Default { get; } = new();

    public string GetString(string key, string tag) => _values.TryGetValue(tag + "/" + key, out var value) ? value : null;

    public void SetString(string key, string value, string tag) => _values[tag + "/" + key] = value;
}
