/*
 * Wraps the Webex REST API for people, organizations, telephony call control and webhooks. Each
 * public method builds a relative path, optional query parameters and an optional JSON body, then
 * passes them to Execute or ExecuteAs. Execute gets a bearer token from the injected
 * ITokenService, sends the request through ExecuteWithToken, and stores the token after a success.
 * A 401 answer causes one retry with a refreshed token. Error bodies in Webex format become
 * WebexException and then UserFriendlyException. All requests share one HttpClient, which Dispose
 * releases.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Device.Webex.Client.DTO;
using Device.Webex.Client.SupplementaryDTO;
using Newtonsoft.Json;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.Utils;
using static UC.Common.Extensions.HttpClientExtensions;

namespace Device.Webex.Client;

public class WebexClient : IDisposable
{
    /// <summary>
    /// Relative paths such as /v1/people resolve against this default base.
    /// </summary>
    public const string DefaultUrl = "https://webexapis.com";
    private readonly ITokenService _tokenService;

    private readonly HttpClient _httpClient;

    public Uri BaseUrl { get; }

    public WebexClient(ITokenService tokenService, string baseUrl = DefaultUrl)
    {
        _tokenService = tokenService;
        // The logging handler is outermost and ContentTypeFixHandler sits between it and the
        // factory's handler. Traffic in both directions is logged under the Webex tag.
        _httpClient = HttpClientFactory.Default.CreateHttpClient(handler => new HttpClientLoggingHandler2(new ContentTypeFixHandler(handler), rq => DataLogger.Log("Webex", DataDirection.ClientToServer, rq), rp => DataLogger.Log("Webex", DataDirection.ServerToClient, rp)));
        BaseUrl = new Uri(baseUrl);
    }

    /// <summary>
    /// Fetches the given absolute URL directly, with no Authorization header, no token retry and no
    /// error mapping.
    /// </summary>
    public Task<byte[]> DownloadAvatar(string url)
    {
        return _httpClient.GetByteArrayAsync(url);
    }

    public async Task<ListOfPeopleDto> GetPeople(string email = null, string displayName = null, int? max = null)
    {
        // Only filters that are non-empty or set are added. For example, GetPeople(email: "x",
        // max: 10) sends email and max but not displayName.
        var urlParams = new Dictionary<string, string>();
        if (!email.IsNullOrEmpty())
            urlParams["email"] = email;
        if (!displayName.IsNullOrEmpty())
            urlParams["displayName"] = displayName;
        if (max != null)
            urlParams["max"] = max.ToString();

        return await ExecuteAs<ListOfPeopleDto>(Method.Get, "/v1/people", urlParams);
    }

    public async Task<ListOfPeopleDto.ItemDto> GetPeopleById(string id, string email = null, string displayName = null)
    {
        // The id becomes part of the path and the filters go into the query. The answer is read as
        // one person, not as a list.
        var rel = $"/v1/people/{id}";
        var urlParams = new Dictionary<string, string>();
        if (!email.IsNullOrEmpty())
            urlParams["email"] = email;
        if (!displayName.IsNullOrEmpty())
            urlParams["displayName"] = displayName;

        return await ExecuteAs<ListOfPeopleDto.ItemDto>(Method.Get, rel, urlParams);
    }
    
    /// <summary>
    /// Call control requests are POSTs whose anonymous object becomes the JSON body, with property
    /// names as keys. The response text is discarded.
    /// </summary>
    public Task Answer(string callId)
    {
        return Execute(Method.Post, "/v1/telephony/calls/answer", null, new { callId });
    }

    public Task Hangup(string callId)
    {
        return Execute(Method.Post, "/v1/telephony/calls/hangup", null, new { callId });
    }

    public Task Divert(string callId, string dst, bool toVoicemail = false)
    {
        // The parameter dst is sent under the key destination. toVoicemail is always included,
        // even when it is false.
        return Execute(Method.Post, "/v1/telephony/calls/divert", null, new { callId, destination = dst, toVoicemail });
    }

    public Task Pickup(string dst)
    {
        return Execute(Method.Post, "/v1/telephony/calls/pickup", null, new { target = dst });
    }

    public Task TransmitDtmf(string callId, string dtmf)
    {
        return Execute(Method.Post, "/v1/telephony/calls/transmitDtmf", null, new { callId, dtmf });
    }

    public Task Transfer(string callId1, string callId2)
    {
        return Execute(Method.Post, "/v1/telephony/calls/transfer", null, new { callId1, callId2 });
    }

    public Task Resume(string callId)
    {
        return Execute(Method.Post, "/v1/telephony/calls/resume", null, new { callId });
    }

    public Task Hold(string callId)
    {
        return Execute(Method.Post, "/v1/telephony/calls/hold", null, new { callId });
    }

    public Task<CallDto> Dial(string dialString)
    {
        // An anonymous object is used so that the JSON key is exactly destination.
        var obj = new { destination = dialString };
        
        // Writes the dialed string and the serialized body to the data log under the WebexDebug
        // tag before the request is sent.
        DataLogger.Log("WebexDebug", DataDirection.None, "Dest: " + dialString);
        DataLogger.Log("WebexDebug", DataDirection.None, "Json: " + JsonConvert.SerializeObject(obj));

        return ExecuteAs<CallDto>(Method.Post, "/v1/telephony/calls/dial", null, obj);
    }

    public async Task<ListOfCallsDto> GetCalls()
    {
        return await ExecuteAs<ListOfCallsDto>(Method.Get, "/v1/telephony/calls");
    }
    
    public async Task<ListOfCallHistoryItemsDto> GetCallHistory()
    {
        return await ExecuteAs<ListOfCallHistoryItemsDto>(Method.Get, "/v1/telephony/calls/history");
    }

    public Task<ListOfOrganizationsDto> GetOrganizations(bool callingData = true)
    {
        // nameof gives the key callingData and bool.ToString gives True or False, so the default
        // call sends callingData=True.
        var urlParams = new Dictionary<string, string> { [nameof(callingData)] = callingData.ToString() };

        return ExecuteAs<ListOfOrganizationsDto>(Method.Get, "/v1/organizations", urlParams);
    }

    public Task<ProfileDto> GetMe()
    {
        return ExecuteAs<ProfileDto>(Method.Get, "/v1/people/me");
    }

    /// <summary>
    /// ExecuteWithToken switches on these values. Any value that the switch does not handle ends in
    /// NotSupportedException.
    /// </summary>
    private enum Method
    {
        Get,
        Post,
        Delete,
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }

    /// <summary>
    /// Parses the response text from Execute into T. Failures come from Execute or from the JSON
    /// parsing.
    /// </summary>
    private async Task<T> ExecuteAs<T>(Method method, string rel, IDictionary<string, string> urlParams = null, object body = null)
    {
        return (await Execute(method, rel, urlParams, body)).DeserializeFromJson<T>();
    }

    private async Task<string> Execute(Method method, string rel, IDictionary<string, string> urlParams = null, object body = null)
    {
        // The first attempt passes isRefreshing false, so the token service may return its stored
        // token.
        var token = await _tokenService.ObtainToken(false);
        try
        {
            var res = await ExecuteWithToken(method, rel, token, urlParams, body);
            // The token is stored only after a request succeeds, so this path never persists a
            // token that the server rejected.
            await _tokenService.StoreToken(token);
            return res;
        }
        catch (Exception e)
        {
            // If FindException yields an HttpResponseException with status 401, the token is
            // treated as expired. ObtainToken(true) fetches a new token and the request is sent
            // exactly once more.
            if (e.FindException<HttpResponseException>() is { StatusCode: HttpStatusCode.Unauthorized })
            {
                token = await _tokenService.ObtainToken(true);
                try
                {
                    var res = await ExecuteWithToken(method, rel, token, urlParams, body);
                    await _tokenService.StoreToken(token);
                    return res;
                }
                catch (Exception retryException)
                {
                    // If the retry fails, a WebexException becomes a UserFriendlyException with
                    // the same message. Any other exception is rethrown unchanged.
                    if (retryException is WebexException retryWebexException)
                    {
                        throw new UserFriendlyException(retryWebexException.Message, retryException);
                    }

                    throw;
                }
            }

            // Failures other than 401 are mapped the same way: WebexException becomes
            // UserFriendlyException and everything else is rethrown.
            if (e is WebexException we)
            {
                throw new UserFriendlyException(we.Message, e);
            }

            throw;
        }
    }

    private async Task<string> ExecuteWithToken(Method method, string rel, AccessToken token, IDictionary<string, string> urlParams = null, object body = null)
    {
        var uri = new UriBuilder(new Uri(BaseUrl, rel));
        
        if (urlParams != null)
        {
            // ParseQueryString with an empty string gives an empty collection whose ToString
            // URL-encodes each key and value. Assigning by key means one value per key.
            var queryCollection = HttpUtility.ParseQueryString(string.Empty);
            foreach (var kvp in urlParams)
            {
                queryCollection[kvp.Key] = kvp.Value;
            }

            uri.Query = queryCollection.ToString();
        }

        // The bearer header is set on each request rather than on the shared HttpClient, so a
        // refreshed token takes effect on the very next call.
        var headers = DictionaryUtils.CreateStringDictionaryAndAdd("Authorization", "Bearer " + token.Value);
        var url = uri.ToString();

        try
        {
            switch (method)
            {
                case Method.Get:
                    return await _httpClient.GetForResultAsString(url, headers);
                case Method.Post:
                    return await _httpClient.PostJsonForResultAsString(url, body, headers);
                case Method.Delete:
                    return await _httpClient.DeleteForResultAsString(url, headers);
            }
        }
        catch (HttpResponseException hre)
        {
            // If the error body parses to an ErrorDto, a WebexException carries its message and
            // keeps the HTTP failure as the inner exception. If parsing yields null, the original
            // exception is rethrown.
            var err = hre.Content.DeserializeFromJson<ErrorDto>();
            if (err != null)
            {
                throw new WebexException(err, hre);
            }

            throw;
        }

        // Only reached when method is not one of the cases handled by the switch.
        throw new NotSupportedException(method.ToString());
    }

    /// <summary>
    /// ObtainToken(true) is used only after a 401 and asks for a new token instead of a stored one.
    /// StoreToken is called after each successful request.
    /// </summary>
    public interface ITokenService
    {
        Task<AccessToken> ObtainToken(bool isRefreshing);
        Task StoreToken(AccessToken token);
    }

    /// <summary>
    /// Request headers in System.Net.Http normally reject Content-Type because it is a content
    /// header. This handler uses reflection to remove that name from HttpHeaders' private
    /// invalid-header set so a GET without a body can carry Content-Type: application/json.
    /// </summary>
    private class ContentTypeFixHandler : DelegatingHandler
    {
        private readonly FieldInfo _field;

        public ContentTypeFixHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            // The private field has different names across runtimes, so both are tried; where
            // neither exists (Mono) requests pass on unchanged.
            _field = typeof(System.Net.Http.Headers.HttpHeaders).GetField("invalidHeaders", BindingFlags.NonPublic | BindingFlags.Instance)
                     ?? typeof(System.Net.Http.Headers.HttpHeaders).GetField("_invalidHeaders", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // Only GET requests are changed, and only when the private field was found. The
            // removal from the set must happen before Add, or Add throws.
            if (request.Method == HttpMethod.Get && _field != null)
            {
                ((HashSet<string>)_field.GetValue(request.Headers)).Remove("Content-Type");
                // Removing any existing value first keeps the header from holding two values.
                request.Headers.Remove("Content-Type");
                request.Headers.Add("Content-Type", "application/json");
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the id of an existing webhook with this name if there is one. Otherwise it creates a
    /// webhook for all telephony_calls events and returns the new id. The target is /api/v1/events
    /// on the host of the branded websocket server, keeping only the host and dropping that URL's
    /// scheme, port and path.
    /// </summary>
    internal async Task<string> MonitorStart(string monitorName)
    {
        var monitor = (await ExecuteAs<ListWebhookResponseDto>(Method.Get, "/v1/webhooks")).Items.ToEnumerableWithNullCheck().FirstOrDefault(s => s.Name == monitorName);
        if (monitor != null)
            return monitor.Id;

        var uri = new Uri(Branding.Login.WebsocketServer.Value);
        var monitorUrl = $"https://{uri.Host}/api/v1/events";

        // @event escapes the C# keyword, and it is serialized as event.
        return (await ExecuteAs<WebhookDto>(Method.Post, "/v1/webhooks", null, new
        {
            name = monitorName,
            targetUrl = monitorUrl,
            resource = "telephony_calls",
            @event = "all"
        })).Id;
    }

    /// <summary>
    /// Deletes the webhook by id. The response text is ignored.
    /// </summary>
    internal async Task MonitorStop(string monitorId)
    {
        await Execute(Method.Delete, $"/v1/webhooks/{monitorId}");
    }
}
