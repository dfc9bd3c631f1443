// Stand-in for the host's SDK (UC.Common): peers, presence and the peer feature base, which keeps
// the monitored peers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UC.Common.Device.Features;

public enum Availability { Unknown, Available, Away, DoNotDisturb, InCall, InConference, OnTelephone, Presenting, Offline }

public enum MonitorResult { Valid, Invalid }

public enum PeerFeatureCap { Profiles }

public class AvailabilityPair
{
    public AvailabilityPair(Availability availability)
    {
        Availability = availability;
    }

    public Availability Availability { get; }

    public override bool Equals(object obj) => obj is AvailabilityPair other && other.Availability == Availability;

    public override int GetHashCode() => Availability.GetHashCode();
}

public class Peer
{
    public Peer(IFeature feature, string id, Contact contact, string emailAddress = null)
    {
        Feature = feature;
        Id = id;
        Contact = contact;
        EmailAddress = emailAddress;
    }

    public IFeature Feature { get; }
    public string Id { get; }
    public Contact Contact { get; }
    public string EmailAddress { get; }
}

public class SearchParameters
{
    public string EmailAddress { get; set; }
    public string[] Names { get; set; } = new string[0];
}

public class RawImage
{
    public RawImage(byte[] bytes)
    {
        Bytes = bytes;
    }

    public byte[] Bytes { get; }
}

public class PeerProfile
{
    public string Fullname { get; set; }
    public string Nickname { get; set; }
    public RawImage Photo { get; set; }
}

/// <summary>What the host knows of a monitored peer, by name (such as "Availability").</summary>
public class PeerInfo
{
    private readonly ConcurrentDictionary<string, object> _values = new();
    private readonly Action _changed;

    public PeerInfo(Action changed)
    {
        _changed = changed;
    }

    public object this[string key] => _values.TryGetValue(key, out var value) ? value : null;

    public void UpdateFrom(IDictionary<string, object> values)
    {
        var changed = false;
        foreach (var pair in values.Where(p => !Equals(this[p.Key], p.Value)))
        {
            _values[pair.Key] = pair.Value;
            changed = true;
        }

        if (changed)
            _changed();
    }
}

public class MonitoredPeer
{
    private readonly Peer _peer;

    public MonitoredPeer(Peer peer, MonitorResult result, Action<MonitoredPeer> changed)
    {
        _peer = peer;
        Result = result;
        Info = new PeerInfo(() => changed(this));
    }

    public string Id => _peer.Id;
    public MonitorResult Result { get; }
    public PeerInfo Info { get; }

    public Peer ToPeer(IFeature feature) => new(feature, _peer.Id, _peer.Contact, _peer.EmailAddress);
}

public abstract class PeerFeature<T> : IFeature, IDisposable
    where T : DeviceBase
{
    private readonly ConcurrentDictionary<string, MonitoredPeer> _monitored = new();

    protected PeerFeature(T device)
    {
        Device = device;
    }

    public T Device { get; }

    public virtual PeerFeatureCap[] Caps => new PeerFeatureCap[0];

    public event EventHandler<AvailabilityPair> MyAvailabilityChanged;

    /// <summary>Raised when a monitored peer's info changes.</summary>
    public event EventHandler<MonitoredPeer> PeerChanged;

    protected void OnMyAvailabilityChanged(AvailabilityPair availability) => MyAvailabilityChanged?.Invoke(this, availability);

    /// <summary>The host's answer when the device knows no better.</summary>
    public virtual Task<AvailabilityPair> FetchMyAvailability() => Task.FromResult(new AvailabilityPair(Availability.Unknown));

    /// <summary>The host keeps every peer it was asked to monitor, with the device's answer.</summary>
    public async Task<MonitorResult> MonitorPeer(Peer peer)
    {
        var result = await InnerMonitorPeer(peer);
        _monitored[peer.Id] = new MonitoredPeer(peer, result, p => PeerChanged?.Invoke(this, p));
        return result;
    }

    public Task UnmonitorPeer(Peer peer)
    {
        _monitored.TryRemove(peer.Id, out _);
        return InnerUnmonitorPeer(peer);
    }

    protected MonitoredPeer[] GetMonitoredPeers(bool includeInvalid) => _monitored.Values.Where(p => includeInvalid || p.Result == MonitorResult.Valid).ToArray();

    protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);

    protected abstract Task InnerUnmonitorPeer(Peer peer);

    public abstract Task<Peer[]> SearchPeers(SearchParameters p);

    public abstract Task<Peer[]> FetchPeers();

    public abstract Task<Peer> FetchPeerById(string id);

    public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);

    public abstract Task<PeerProfile> FetchMyProfile();

    /// <summary>Stops monitoring every peer.</summary>
    public virtual void Dispose() => _monitored.Clear();
}
