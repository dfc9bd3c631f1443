// Stand-in for the host's SDK (UC.Common): the extension methods that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UC.Common.Exceptions;

namespace UC.Common.Extensions;

public static class CommonExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsEmailString(this string value) => value != null && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static string StripPrefix(this string value, string prefix) => value.StartsWith(prefix) ? value.Substring(prefix.Length) : value;

    /// <summary>The number, or the default when the text is missing or not a number.</summary>
    public static int ToSafe(this string value, int defaultValue) => int.TryParse(value, out var result) ? result : defaultValue;

    /// <summary>The default when the text is not JSON of that type.</summary>
    public static T DeserializeFromJson<T>(this string json)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

    public static TResult IfNull<T, TResult>(this T value, Func<TResult> ifNull, Func<T, TResult> otherwise) => value == null ? ifNull() : otherwise(value);

    public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;

    /// <summary>The exception itself or the first of its inner exceptions that is a T.</summary>
    public static T FindException<T>(this Exception exception)
        where T : Exception
    {
        for (var e = exception; e != null; e = e.InnerException)
        {
            if (e is T found)
                return found;
        }

        return null;
    }
}

/// <summary>Requests with optional headers; a failed status throws HttpResponseException.</summary>
public static class HttpClientExtensions
{
    public static Task<string> GetForResultAsString(this HttpClient client, string url, IDictionary<string, string> headers = null) => Send(client, HttpMethod.Get, url, null, headers);

    public static Task<string> DeleteForResultAsString(this HttpClient client, string url, IDictionary<string, string> headers = null) => Send(client, HttpMethod.Delete, url, null, headers);

    public static Task<string> PostJsonForResultAsString(this HttpClient client, string url, object body, IDictionary<string, string> headers = null) =>
        Send(client, HttpMethod.Post, url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), headers);

    public static async Task<T> PostJsonForResultAs<T>(this HttpClient client, string url, object body, IDictionary<string, string> headers = null) =>
        (await client.PostJsonForResultAsString(url, body, headers)).DeserializeFromJson<T>();

    private static async Task<string> Send(HttpClient client, HttpMethod method, string url, HttpContent content, IDictionary<string, string> headers)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        foreach (var header in headers.ToEnumerableWithNullCheck())
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);

        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpResponseException(response.StatusCode, text);
        return text;
    }
}
