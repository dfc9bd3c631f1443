// Stand-in for the cloud calling service: what a host sets to run the plug-in against it. The
// branding names the stand-in's event socket, token address and client (as in data.json), and the
// innermost HTTP handler sends requests for the service's address to the stand-in.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Branding;
using UC.Common.Networking;

namespace WebexCloud;

public static class HostSettings
{
    public const string ServiceUrl = "https://webexapis.com";

    private static readonly string ServiceHost = new Uri(ServiceUrl).Host;

    public static void Apply(int port)
    {
        var branding = Branding.Current;
        branding.SetString("LoginWebsocketServerString", $"ws://127.0.0.1:{port}/events");
        branding.SetString("OAuthClientIdString", "uc-desktop");
        branding.SetString("OAuthClientSecretString", "desktop-secret");
        branding.SetString("OAuthScopeString", "spark:people_read spark:calls_read spark:calls_write spark:organizations_read");
        branding.SetString("OAuthTokenUrlString", ServiceUrl + "/v1/access_token");
        branding.SetString("GeneralDefaultCountryCodeString", "+1");
        HttpClientFactory.Default.InnerHandler = () => new RedirectHandler(new Uri($"http://127.0.0.1:{port}"));
    }

    private class RedirectHandler : DelegatingHandler
    {
        private readonly Uri _standIn;

        public RedirectHandler(Uri standIn) : base(new HttpClientHandler())
        {
            _standIn = standIn;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri.Host == ServiceHost)
                request.RequestUri = new Uri(_standIn, request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
