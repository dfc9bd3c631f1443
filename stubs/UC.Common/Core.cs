// Stand-in for the host's SDK (UC.Common): the access token type.
using UC.Common.OAuth;

namespace UC.Common.Core;

public class AccessToken
{
    private AccessToken(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static AccessToken Permanent(string value) => new(value);

    public static AccessToken FromOAuthResult(OAuthResult result) => new(result.AccessToken);
}
