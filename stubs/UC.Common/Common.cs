// Stand-in for the host's SDK (UC.Common): the host's environment, contacts and login types.
using System;
using System.Threading.Tasks;
using UC.Common.Core;
using UC.Common.Device;

namespace UC.Common;

public static class UcEnvironment
{
    /// <summary>True when the host runs without a user interface.</summary>
    public static bool NoUi { get; set; }
}

public class ContactInfo
{
    public ContactInfo(string tel, string displayName = null, string email = null)
    {
        Tel = tel;
        DisplayName = displayName;
        InternalInfo = new InternalContactInfo { Email = email };
    }

    public string Tel { get; }
    public string DisplayName { get; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public InternalContactInfo InternalInfo { get; set; }

    public class InternalContactInfo
    {
        public string Email { get; set; }
    }
}

public class Contact
{
    public Contact(ContactInfo info)
    {
        Info = info;
    }

    public ContactInfo Info { get; }
    public string Tel => Info.Tel;
    public string DisplayName => Info.DisplayName;
}

public interface ICredentialsProvider : IDisposable
{
    string Id { get; }
    Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto);
    Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword);
}

public interface IProfileProvider
{
    Task<UserProfile> GetUserProfile(LoginCredentials credentials);
    Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
}

public class LoginCredentials
{
    public string Server { get; set; }
    public string Username { get; set; }
    public AccessToken AccessToken { get; set; }
}

public class UserProfile
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string InternalTel { get; set; }
    public string ExternalTel { get; set; }
    public string UserId { get; set; }
}
