// Stand-in for the host's SDK (UC.Common): dictionary helpers.
using System.Collections.Generic;

namespace UC.Common.Misc;

public static class DictionaryUtils
{
    public static Dictionary<string, string> CreateStringDictionaryAndAdd(string key, string value) => new() { [key] = value };

    public static Dictionary<string, object> CreateDictionaryAndAdd(string key, object value) => new() { [key] = value };
}
