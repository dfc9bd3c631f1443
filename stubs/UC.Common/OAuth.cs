// Stand-in for the host's SDK (UC.Common): OAuth settings and the sign-in form. No form is shown
// here: the token request goes straight to the token address with the client's credentials.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UC.Common.Extensions;
using UC.Common.Networking;

namespace UC.Common.OAuth;

public class OAuthParams
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string Scope { get; set; }
    public string TokenUrl { get; set; }

    public static OAuthParams FromBranding()
    {
        var branding = Branding.Branding.Current;
        return new OAuthParams
        {
            ClientId = branding.GetString("OAuthClientIdString"),
            ClientSecret = branding.GetString("OAuthClientSecretString"),
            Scope = branding.GetString("OAuthScopeString"),
            TokenUrl = branding.GetString("OAuthTokenUrlString"),
        };
    }
}

public class OAuthResult
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
}

public class OAuthProvider
{
    public static OAuthProvider Default { get; } = new();

    /// <summary>Null when the sign-in is refused.</summary>
    public async Task<OAuthResult> PerformOAuthWithForm(OAuthParams oaParams)
    {
        using var client = HttpClientFactory.Default.CreateHttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = oaParams.ClientId,
            ["client_secret"] = oaParams.ClientSecret,
            ["scope"] = oaParams.Scope,
        });
        using var response = await client.PostAsync(oaParams.TokenUrl, form);
        return response.IsSuccessStatusCode ? (await response.Content.ReadAsStringAsync()).DeserializeFromJson<OAuthResult>() : null;
    }
}
