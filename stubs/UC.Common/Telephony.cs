// Stand-in for the host's SDK (UC.Common): calls, the host's call hub, the telephony and call
// history feature bases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UC.Common.Device.Features;

public enum CallState { None, Dialing, Connecting, Proceeding, Alerting, Connected, Held, Disconnected }

public enum CallDirection { Incoming, Outgoing }

public enum UpdateCallAction { Set }

[Flags]
public enum CallAction
{
    None = 0,
    Answer = 1 << 0,
    Hangup = 1 << 1,
    Hold = 1 << 2,
    Unhold = 1 << 3,
    SendDigits = 1 << 4,
    Deflect = 1 << 5,
    Transfer = 1 << 6,
    EndAnswer = 1 << 7,
    ConferenceOhd = 1 << 8,
    ConferenceDrop = 1 << 9,
}

public class PreparedNumber
{
    public PreparedNumber(string dialString)
    {
        DialString = dialString;
    }

    public string DialString { get; }
}

public class CallUpdateInfo
{
    public CallUpdateInfo(string hostId, CallState state)
    {
        HostId = hostId;
        State = state;
    }

    public string HostId { get; }
    public CallState State { get; }
    public CallDirection Direction { get; set; }
    public Contact Caller { get; set; }
    public Contact Called { get; set; }
}

public class Call
{
    public Call(ITelephonyFeature parent, CallUpdateInfo info)
    {
        Parent = parent;
        HostId = info.HostId;
        Update(info);
    }

    public ITelephonyFeature Parent { get; }
    public string HostId { get; }
    public CallState CallState { get; private set; }
    public CallDirection Direction { get; private set; }
    public Contact Caller { get; private set; }
    public Contact Called { get; private set; }

    /// <summary>What the host offers for a call in this state.</summary>
    public virtual CallAction Actions => CallState switch
    {
        CallState.Alerting => CallAction.Answer | CallAction.Deflect | CallAction.Hangup | CallAction.EndAnswer,
        CallState.Dialing or CallState.Connecting or CallState.Proceeding => CallAction.Hangup | CallAction.EndAnswer,
        CallState.Connected => CallAction.Hangup | CallAction.Hold | CallAction.SendDigits | CallAction.Transfer | CallAction.ConferenceOhd | CallAction.EndAnswer,
        CallState.Held => CallAction.Hangup | CallAction.Unhold | CallAction.Transfer | CallAction.ConferenceDrop | CallAction.EndAnswer,
        _ => CallAction.None
    };

    internal void Update(CallUpdateInfo info)
    {
        CallState = info.State;
        Direction = info.Direction;
        Caller = info.Caller;
        Called = info.Called;
    }
}

/// <summary>The host's calls by host id.</summary>
public class CallHub
{
    private readonly Dictionary<string, Call> _calls = new();
    private readonly ITelephonyFeature _feature;

    public CallHub(ITelephonyFeature feature)
    {
        _feature = feature;
    }

    /// <summary>Raised after a call is created, updated or removed.</summary>
    public event EventHandler<Call> CallChanged;

    public Call[] Calls
    {
        get { lock (_calls) return _calls.Values.ToArray(); }
    }

    /// <summary>Creates the call through the feature, or updates the one with the same host id.</summary>
    public Call UpdateCall(CallUpdateInfo info, UpdateCallAction action)
    {
        Call call;
        lock (_calls)
        {
            if (_calls.TryGetValue(info.HostId, out call))
                call.Update(info);
            else
                _calls[info.HostId] = call = _feature.CreateCall(info);
        }

        CallChanged?.Invoke(this, call);
        return call;
    }

    public void RemoveCallByHostId(string hostId)
    {
        Call call;
        lock (_calls)
        {
            if (!_calls.TryGetValue(hostId, out call))
                return;
            _calls.Remove(hostId);
        }

        CallChanged?.Invoke(this, call);
    }
}

public interface ITelephonyFeature : IFeature
{
    CallHub CallHub { get; }

    Call CreateCall(CallUpdateInfo info);
}

public abstract class TelephonyFeature<T> : ITelephonyFeature
    where T : DeviceBase
{
    protected TelephonyFeature(T device)
    {
        Device = device;
        CallHub = new CallHub(this);
    }

    public T Device { get; }
    public CallHub CallHub { get; }

    public abstract Call CreateCall(CallUpdateInfo info);

    public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null) => InnerMakeCallAsync(destination, dialingEndpoint, origin);

    protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);

    public Task Answer(Call call, DialingEndpoint dialingEndpoint = null) => InnerAnswer(call, dialingEndpoint);

    protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);

    public Task Unhold(Call call) => InnerUnhold(call);

    protected abstract Task InnerUnhold(Call call);

    public abstract Task Hangup(Call call);

    public abstract Task Hold(Call call);

    public abstract Task SendDigits(Call call, string digits);

    public abstract Task Deflect(Call call, PreparedNumber destination);

    public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);

    /// <summary>Holds the call and makes a new one to the destination; TransferComplete joins the two.</summary>
    public virtual async Task<Call> TransferConsult(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
    {
        await Hold(call);
        return await MakeCallAsync(destination, dialingEndpoint);
    }

    public abstract Task TransferComplete(Call heldcall, Call call);

    public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
}

public class CallHistoryItem
{
    public CallHistoryItem(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public DateTime StartTimeUtc { get; set; }
    public Contact CallerContact { get; set; }
    public Contact CalledContact { get; set; }
    public CallDirection Direction { get; set; }
    public bool IsAnswered { get; set; }
}

public abstract class CallHistoryFeature<T> : IFeature
    where T : DeviceBase
{
    protected CallHistoryFeature(T device)
    {
        Device = device;
    }

    public T Device { get; }

    public abstract Task<CallHistoryItem[]> FetchCallHistory();
}
