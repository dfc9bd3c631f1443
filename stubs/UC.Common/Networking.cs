// Stand-in for the host's SDK (UC.Common): the host's HTTP clients. The host decides the innermost
// handler of every client.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UC.Common.Networking;

public class HttpClientFactory
{
    public static HttpClientFactory Default { get; } = new();

    public Func<HttpMessageHandler> InnerHandler { get; set; } = () => new HttpClientHandler();

    /// <summary>The wrapper, when given, is put around the innermost handler.</summary>
    public HttpClient CreateHttpClient(Func<HttpMessageHandler, HttpMessageHandler> wrap = null) => new(wrap == null ? InnerHandler() : wrap(InnerHandler()));
}

/// <summary>Hands each request and response, as text, to the given loggers.</summary>
public class HttpClientLoggingHandler2 : DelegatingHandler
{
    private readonly Action<string> _logRequest;
    private readonly Action<string> _logResponse;

    public HttpClientLoggingHandler2(HttpMessageHandler innerHandler, Action<string> logRequest, Action<string> logResponse) : base(innerHandler)
    {
        _logRequest = logRequest;
        _logResponse = logResponse;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        _logRequest($"{request.Method} {request.RequestUri} {(request.Content == null ? "" : await request.Content.ReadAsStringAsync())}");
        var response = await base.SendAsync(request, cancellationToken);
        _logResponse($"{(int)response.StatusCode} {request.RequestUri} {await response.Content.ReadAsStringAsync()}");
        return response;
    }
}
