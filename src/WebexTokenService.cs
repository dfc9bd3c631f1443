/*
 * Supplies access tokens to WebexClient. It returns the token saved in preferences when one exists
 * and otherwise runs the branded OAuth login form. A refresh request or the Force flag bypasses
 * the stored token. StoreToken writes tokens under the same key that the AccessToken property
 * reads.
 */
#nullable disable
using System.Threading.Tasks;
using Device.Webex.Client;
using Nito.AsyncEx;
using UC.Common;
using UC.Common.Core;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.OAuth;
using UC.Common.Preferences;

namespace Device.Webex;

public class WebexTokenService : WebexClient.ITokenService
{
    public bool Force { set; get; }
    public AccessToken AccessToken
    {
        get { return AccessToken.Permanent(Preferences.Default.GetString("Login.AccessToken", Tag)); }
    }

    public const string Tag = "Webex";
    
    private readonly AsyncLock _overlappingLock = new AsyncLock();
    public async Task<AccessToken> ObtainToken(bool isRefreshing)
    {
        // The lock makes overlapping callers take turns, so a second caller waits for any OAuth
        // form already in progress.
        using (await _overlappingLock.LockAsync())
        {
            var storedToken = Preferences.Default.GetString("Login.AccessToken", Tag);
            if (!isRefreshing && !Force && !storedToken.IsNullOrEmpty())
            {
                return AccessToken.Permanent(storedToken);
            }

            var oaParams = OAuthParams.FromBranding();
            var oAuthResult = await OAuthProvider.Default.PerformOAuthWithForm(oaParams);
            // A null OAuth result ends the login with a user-facing error. A new token is not
            // saved here; StoreToken saves it after a request succeeds.
            if (oAuthResult == null)
                throw new UserFriendlyException("Failed to perform login");
            return AccessToken.FromOAuthResult(oAuthResult);
        }
    }

    public Task StoreToken(AccessToken token)
    {
        // The value is stored under the Webex tag, which the AccessToken property and ObtainToken
        // read back.
        Preferences.Default.SetString("Login.AccessToken", token.Value, Tag);
        return Task.CompletedTask;
    }
}
