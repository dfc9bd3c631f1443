using System.Linq;
using System.Threading.Tasks;
using Device.Webex;
using Device.Webex.Client;
using Newtonsoft.Json.Linq;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Device;
using UC.Common.Exceptions;
using Xunit;

namespace Tests;

public class LoginTests : StandInTests
{
    private static Task<LoginCredentials> Login(WebexProvider provider, bool auto) => provider.ProvideCredentials(new LoginCredentials(), provider.Id, auto);

    [Fact]
    public async Task ManualLoginSignsInEvenWithATokenStored_AutoLoginReusesIt()
    {
        using var provider = new WebexProvider();
        var first = await Login(provider, true);
        var manual = await Login(provider, false);
        Assert.Equal(2, Cloud.TokensIssued);
        Assert.NotEqual(first.AccessToken.Value, manual.AccessToken.Value);

        var auto = await Login(provider, true);
        // Still 2 tokens, and equal to the manual one: the auto login reused the latest stored
        // token, while the first auto login had none to reuse.
        Assert.Equal(2, Cloud.TokensIssued);
        Assert.Equal(manual.AccessToken.Value, auto.AccessToken.Value);
        Assert.Equal("https://xsi.example.com/com.broadsoft.xsi-actions", auto.Server);
        Assert.Equal("pat.jones@example.com", auto.Username);
    }

    [Fact]
    public async Task LoginWithoutXsiHasNoServer()
    {
        // Parent is the JProperty, so the whole xsiActionsEndpoint key leaves the first
        // organization.
        Cloud.Data["organizations"][0]["xsiActionsEndpoint"].Parent.Remove();
        using var provider = new WebexProvider();
        Assert.Null((await Login(provider, false)).Server);
    }

    [Fact]
    public async Task RefusedHistoryPermissionAndRefusedSignInAreUserFacing()
    {
        // IssueToken drops requested scopes the client is not allowed, so the token cannot read
        // the history and gets 403, whose message the provider passes on.
        Cloud.Data["clients"][0]["scopes"] = "spark:people_read";
        using var provider = new WebexProvider();
        var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => Login(provider, false));
        Assert.Equal("This token is not allowed to read the call history.", refused.Message);

        Branding.Current.SetString("OAuthScopeString", "spark:people_read");
        // Asking only for people_read lets the login finish, although the history is still
        // unreadable with that token.
        await Login(provider, false);

        Branding.Current.SetString("OAuthClientIdString", "someone-else");
        // An unknown client gets 401 invalid_client, which the provider reports with its own
        // message rather than the service's.
        var failed = await Assert.ThrowsAsync<UserFriendlyException>(() => Login(provider, false));
        Assert.Equal("Failed to perform login", failed.Message);
    }

    [Fact]
    public async Task UserProfileAndDeviceProfiles()
    {
        using var provider = new WebexProvider();
        var credentials = await Login(provider, false);
        var user = await provider.GetUserProfile(credentials);
        Assert.Equal(("pat.jones@example.com", "Pat Jones", "100", "+14085550100"), (user.Email, user.Name, user.InternalTel, user.ExternalTel));

        var profile = Assert.Single(await provider.GetDeviceProfiles(credentials));
        Assert.Equal(("webex", DeviceType.Webex, "Pat Jones", "100"), (profile.Id, profile.DeviceType, profile.DeviceName, profile.Extension));
        Assert.Equal(new[] { "API", "Client" }, profile.DialingEndpoints.Select(e => e.Id));

        Cloud.Data["people"][0]["phoneNumbers"][0]["value"] = "+442071234567";
        using var another = new WebexProvider();
        Assert.Equal("+442071234567", (await another.GetUserProfile(await Login(another, true))).ExternalTel);
    }

    [Fact]
    public async Task ClientRetriesOnceWithAFreshTokenAndStoresItOnlyAfterSuccess()
    {
        using var client = new WebexClient(new WebexTokenService());
        // The stale token gets 401; the client fetches one fresh token, retries once and stores
        // the token because the retry succeeded.
        StoredToken = "stale";
        Assert.Equal("Pat Jones", (await client.GetMe()).DisplayName);
        Assert.Equal(1, Cloud.TokensIssued);
        Assert.NotEqual("stale", StoredToken);

        StoredToken = "stale";
        // The retry with a second fresh token gets 404, so that message surfaces and the stale
        // token stays stored.
        var error = await Assert.ThrowsAsync<UserFriendlyException>(() => client.GetPeopleById("nobody"));
        Assert.Equal("Person not found.", error.Message);
        Assert.Equal(2, Cloud.TokensIssued);
        Assert.Equal("stale", StoredToken);

        // With no TO the call rings at the user's last number, so it is listed as the user's call
        // and is still alerting.
        Cloud.Execute("ring 4155550123");
        var call = Assert.Single((await client.GetCalls()).Items);
        Assert.Equal(("alerting", "4155550123"), (call.State, call.RemoteParty.Number));
    }

    [Fact]
    public async Task SupplementaryClientGetsThePeopleList()
    {
        // The people list route needs no token and keeps the order of data.json.
        using var client = new WebexSupplementaryClient(WebexClient.DefaultUrl, "http://127.0.0.1:" + Port);
        var people = await client.GetPeopleList();
        Assert.Equal(new[] { "Pat Jones", "Alice Smith", "Bob Brown", "Carol White" }, people.Items.Select(p => p.DisplayName));
    }
}
