// Stand-in for the host's SDK (UC.Common): the device base that the host loads, with its keep-alive
// loop, and the profile and load types.
using System;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Core;
using UC.Common.Logging;

namespace UC.Common.Device;

public enum DeviceType { Webex }

public enum DeviceClass { Telephony, Smartphone }

public enum FeatureType { Peer, CallHistory, Telephony }

public enum HookState { OnHook, Disconnected, Failed }

public interface IFeature
{
}

[AttributeUsage(AttributeTargets.Class)]
public class DeviceDescriptionAttribute : Attribute
{
    public DeviceDescriptionAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public DeviceType DeviceType { get; set; }
}

public class DeviceLoadInfo
{
    public DeviceClass DeviceClass { get; set; }
    public string OwnerName { get; set; }
    public string InternalTel { get; set; }
    public string ExternalTel { get; set; }
}

public class KeepAliveState
{
    /// <summary>Milliseconds until the next pass.</summary>
    public int NextIterationDelay { get; set; }
}

public class DialingEndpointInfo
{
    public DialingEndpointInfo(string id, string extension, string description, DeviceClass deviceClass, bool isDefault)
    {
        Id = id;
        Extension = extension;
        Description = description;
        DeviceClass = deviceClass;
        IsDefault = isDefault;
    }

    public string Id { get; }
    public string Extension { get; }
    public string Description { get; }
    public DeviceClass DeviceClass { get; }
    public bool IsDefault { get; }
}

public class DialingEndpoint
{
    public DialingEndpoint(DialingEndpointInfo info)
    {
        Info = info;
    }

    public DialingEndpointInfo Info { get; }
    public string Id => Info.Id;
}

public class DeviceProfile
{
    public DeviceProfile(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public DeviceClass DeviceClass { get; set; }
    public DeviceType DeviceType { get; set; }
    public string Username { get; set; }
    public AccessToken AccessToken { get; set; }
    public string DeviceName { get; set; }
    public string Extension { get; set; }
    public DialingEndpointInfo[] DialingEndpoints { get; set; }
}

public abstract class DeviceBase
{
    private CancellationTokenSource _keepAlive;
    private Task _keepAliveLoop;

    protected DeviceBase(DeviceType deviceType)
    {
        DeviceType = deviceType;
    }

    public DeviceType DeviceType { get; }
    public Contact OwnerContactInt { get; protected set; }
    public Contact OwnerContactExt { get; protected set; }
    public bool IsReady { get; private set; }
    public HookState HookState { get; private set; }

    /// <summary>Raised on every ready or hook state report.</summary>
    public event EventHandler StateChanged;

    public abstract IFeature GetFeature(FeatureType type);

    protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);

    protected abstract Task InnerUnload(bool reset);

    protected abstract Task KeepAliveProc(KeepAliveState arg);

    public Contact CreateContact(ContactInfo info) => new(info);

    public async Task Load(DeviceLoadInfo info)
    {
        OwnerContactInt = CreateContact(new ContactInfo(info.InternalTel, info.OwnerName));
        await InnerLoad(info);
        _keepAlive = new CancellationTokenSource();
        _keepAliveLoop = Task.Run(() => KeepAliveLoop(_keepAlive.Token));
    }

    public async Task Unload(bool reset = false)
    {
        _keepAlive?.Cancel();
        await (_keepAliveLoop ?? Task.CompletedTask);
        await InnerUnload(reset);
    }

    protected void ReadyState(bool ready, HookState hookState)
    {
        IsReady = ready;
        HookState = hookState;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A failed pass is logged and the loop goes on.</summary>
    private async Task KeepAliveLoop(CancellationToken token)
    {
        var state = new KeepAliveState();
        while (!token.IsCancellationRequested)
        {
            try
            {
                await KeepAliveProc(state);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }

            try
            {
                await Task.Delay(state.NextIterationDelay, token);
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
