/*
 * Supplies login credentials and user and device profiles for Webex, using WebexClient together
 * with a WebexTokenService. ProvideCredentials fetches the user's profile, forcing an OAuth login
 * unless the call is automatic. It then reads the XSI actions endpoint of the first organization
 * and checks call history access when the branded scope requests it. Profiles are cached by
 * primary email so later profile lookups can reuse the one fetched at login. An AsyncLock
 * serializes ProvideCredentials and GetUserProfile.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Device.Webex.Client;
using Device.Webex.Client.DTO;
using Device.Webex.Client.SupplementaryDTO;
using Nito.AsyncEx;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Networking;
using UC.Common.OAuth;
using UC.Common.Preferences;
using UC.Common.Utils;
using Websocket.Client;

namespace Device.Webex;

public class WebexProvider : ICredentialsProvider, IProfileProvider
{
    private readonly WebexClient _webexClient;
    public const string Tag = "Webex";
    private readonly WebexTokenService _tokenService = new WebexTokenService();
    private ConcurrentDictionary<string, ProfileDto> _meCache = new ConcurrentDictionary<string, ProfileDto>();
    private readonly AsyncLock _overlappingLock = new AsyncLock();

    public WebexProvider()
    {
        _webexClient = new WebexClient(_tokenService);
    }

    public string Id { get; } = "WebexProvider";
    
    public async Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto)
    {
        Logger.Trace($"{nameof(creds)}: {creds}");

        using (await _overlappingLock.LockAsync())

        {
            // For a manual login, Force makes ObtainToken skip the stored token and run OAuth.
            // Force is cleared after GetMe so later requests reuse the token stored by that call.
            _tokenService.Force = !auto;

            var profile = await _webexClient.GetMe();

            _tokenService.Force = false;

            string xsi = null;

            // XSI is optional. Any failure here, including an empty organization list, only logs a
            // warning and leaves Server null.
            try
            {
                var orgs = await _webexClient.GetOrganizations();
                xsi = orgs.Items.First().XsiActionsEndpoint;
            }
            catch 
            {
                Logger.Warning("No XSI");
            }
            
            //Check callhistory permission
            try 
            {
                // History is requested only when the branded scope contains spark:calls_read. Any
                // failure aborts the login with a user-facing message.
                if (OAuthParams.FromBranding().Scope.Contains("spark:calls_read")) 
                {
                    await _webexClient.GetCallHistory();
                }
            }
            catch (Exception e)
            {
                throw new UserFriendlyException(e.Message);
            }

            // The first email serves as both the cache key and the username, so the profile must
            // list at least one email.
            var email = profile.Emails[0];
            _meCache[email] = profile;

            return new LoginCredentials()
            {
                Server = xsi,
                Username = email,
                AccessToken = _tokenService.AccessToken,
            };
        }
    }

    public void Dispose()
    {
        _webexClient.Dispose();
    }

    public async Task<UserProfile> GetUserProfile(LoginCredentials credentials)
    {
        using (await _overlappingLock.LockAsync())
        {
            // The cache is looked up by the username in credentials, but on a miss the fetched
            // profile is stored under its first email. If the two differ, every call misses and
            // fetches again.
            if (!_meCache.TryGetValue(credentials.Username, out var me))
            {
                me = await _webexClient.GetMe();
                _meCache[me.Emails[0]] = me;
            }

            // A missing extension or work number becomes an empty string.
            var ext = me.PhoneNumbers.FirstOrDefault(f => f.Type == "work_extension")?.Value ?? "";
            var tel = me.PhoneNumbers.FirstOrDefault(f => f.Type == "work")?.Value ?? "";

            return new UserProfile()
            {
                Email = me.Emails.FirstOrDefault(),
                Name = me.DisplayName,
                InternalTel = ext,
                ExternalTel = tel.StartsWith("+") ? tel : Branding.Current.TryGetStringOrDefault("GeneralDefaultCountryCodeString", "+1") + tel,
                UserId = credentials.Username
            };
        }
    }

    public async Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials)
    {
        // Same cache lookup as GetUserProfile, but without taking the lock.
        if (!_meCache.TryGetValue(credentials.Username, out var me))
        {
            me = await _webexClient.GetMe();
            _meCache[me.Emails[0]] = me;
        }

        var ext = me.PhoneNumbers.FirstOrDefault(f => f.Type == "work_extension")?.Value ?? "";
        var tel = me.PhoneNumbers.FirstOrDefault(f => f.Type == "work")?.Value;

        // Both endpoints use the same extension and differ only in id and description.
        var dialingEndpoints = new[]
        {
            new DialingEndpointInfo("API", ext, "Dial using API", DeviceClass.Smartphone, false),
            new DialingEndpointInfo("Client", ext, "Dial using client", DeviceClass.Smartphone, false),
        };

        return new []
        {
            new DeviceProfile("webex")
            {
                DeviceClass = DeviceClass.Smartphone, 
                DeviceType = DeviceType.Webex,
                Username = credentials.Username,
                AccessToken = credentials.AccessToken,
                DeviceName = me.DisplayName, 
                Extension = ext,
                DialingEndpoints = dialingEndpoints,
            }
        };
    }

    /// <summary>
    /// Password change is not supported and always throws.
    /// </summary>
    public Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword)
    {
        throw new NotSupportedException();
    }
}
