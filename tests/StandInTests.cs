using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Device.Webex;
using UC.Common;
using UC.Common.Device;
using UC.Common.Preferences;
using WebexCloud;
using Xunit;

// Branding, preferences and the HTTP handler are the host's, shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test gets a fresh in-process stand-in and a host set up for it, with no token stored.</summary>
public abstract class StandInTests : IDisposable
{
    private readonly List<WebexDevice> _devices = new();

    protected StandInTests()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Cloud = new Cloud(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")) { Log = Log.Add };
        HostSettings.Apply(Port);
        UcEnvironment.NoUi = true;
        StoredToken = null;
    }

    protected int Port { get; }
    protected Cloud Cloud { get; }
    protected List<string> Log { get; } = new();

    protected static string StoredToken
    {
        get => Preferences.Default.GetString("Login.AccessToken", WebexTokenService.Tag);
        set => Preferences.Default.SetString("Login.AccessToken", value, WebexTokenService.Tag);
    }

    /// <summary>As the host does: sign in, then load the device and wait until it is ready.</summary>
    protected async Task<WebexDevice> Load(DeviceClass deviceClass = DeviceClass.Telephony)
    {
        using (var provider = new WebexProvider())
            await provider.ProvideCredentials(new LoginCredentials(), provider.Id, false);
        var device = new WebexDevice();
        _devices.Add(device);
        await device.Load(new DeviceLoadInfo { DeviceClass = deviceClass, OwnerName = "Pat Jones", InternalTel = "100", ExternalTel = "+14085550100" });
        await WaitFor(() => device.IsReady);
        return device;
    }

    protected static async Task WaitFor(Func<bool> condition, int seconds = 5)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    public void Dispose()
    {
        foreach (var device in _devices)
            device.Unload().Wait();
        Cloud.Dispose();
    }
}
