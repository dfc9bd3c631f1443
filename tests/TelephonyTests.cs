using System;
using System.Linq;
using System.Threading.Tasks;
using Device.Webex;
using Newtonsoft.Json.Linq;
using UC.Common.Branding;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using Xunit;

namespace Tests;

public class TelephonyTests : StandInTests
{
    /// <summary>
    /// A dialing endpoint named "API" with the device's own number, so the feature places calls
    /// through the service; the "Client" endpoint built later makes the call go through the UI
    /// instead.
    /// </summary>
    private static readonly DialingEndpoint Api = new(new DialingEndpointInfo("API", "100", "", DeviceClass.Smartphone, false));

    /// <summary>
    /// GetFeature returns the base feature type; this cast throws if the telephony feature has
    /// another type.
    /// </summary>
    private static TelephonyFeature<WebexDevice> Telephony(WebexDevice device) => (TelephonyFeature<WebexDevice>)device.GetFeature(FeatureType.Telephony);

    private static async Task<Call> WaitForCall(WebexDevice device, string id, CallState state)
    {
        // Polls for up to five seconds until a call with this id is in the wanted state.
        await WaitFor(() => Telephony(device).CallHub.Calls.Any(c => c.HostId == id && c.CallState == state));
        // Single throws if the hub holds two calls with the same id. The returned object is the
        // hub's own call, so later updates show on it.
        return Telephony(device).CallHub.Calls.Single(c => c.HostId == id);
    }

    /// <summary>
    /// Completes once none of the given ids are left in the hub, not when the first one goes.
    /// </summary>
    private static Task WaitForRemoval(WebexDevice device, params string[] ids) => WaitFor(() => !Telephony(device).CallHub.Calls.Any(c => ids.Contains(c.HostId)));

    private string Ring(string from, string to = "100") => Cloud.Execute($"ring {from} {to}").Split(' ')[1];

    [Fact]
    public void CallActionsLeaveOutConferenceAndOfferEndAnswerOnlyWhileDialing()
    {
        // This device is never loaded or tracked for Dispose; only its call hub is used, fed
        // directly with UpdateCall.
        var hub = Telephony(new WebexDevice()).CallHub;
        Call Update(CallState state) => hub.UpdateCall(new CallUpdateInfo("c1", state), UpdateCallAction.Set);
        // EndAnswer is offered only while dialing, and Conference never appears in any of the four
        // states.
        Assert.Equal(CallAction.Hangup | CallAction.EndAnswer, Update(CallState.Dialing).Actions);
        Assert.Equal(CallAction.Hangup, Update(CallState.Connecting).Actions);
        Assert.Equal(CallAction.Hangup | CallAction.Hold | CallAction.SendDigits | CallAction.Transfer, Update(CallState.Connected).Actions);
        Assert.Equal(CallAction.Hangup | CallAction.Unhold | CallAction.Transfer, Update(CallState.Held).Actions);
    }

    [Fact]
    public async Task LoadRegistersOneWebhookAndUnloadRemovesIt()
    {
        var device = await Load();
        Assert.Equal(HookState.OnHook, device.HookState);
        var again = await Load();
        // Two loaded devices still leave exactly one webhook named telephony_events; Assert.Single
        // fails on two.
        Assert.Equal("telephony_events", (string)Assert.Single(Cloud.Webhooks)["name"]);

        // An incoming call is reached first, so the webhook is live when the second device
        // unloads.
        var id = Ring("555");
        await WaitForCall(device, id, CallState.Alerting);
        await again.Unload();
        Assert.Equal(HookState.Disconnected, again.HookState);
        // Unloading either device removes the shared webhook, even though the first one is still
        // loaded.
        Assert.Empty(Cloud.Webhooks);

        var smartphone = await Load(DeviceClass.Smartphone);
        // A smartphone-class device registers no webhook.
        Assert.Empty(Cloud.Webhooks);

        // Disposed without unloading, while the service refuses to stop the monitor.
        await device.Unload();
        var disposed = await Load();
        Cloud.Execute("revoke");
        Branding.Current.SetString("OAuthClientIdString", "someone-else");
        disposed.Dispose();
        await WaitFor(() => Cloud.Listeners == 0);
    }

    [Fact]
    public async Task AFailureReportsFailedAndTheNextKeepAliveReconnects()
    {
        var device = await Load();
        // Revoking the token and switching the client id makes every further sign-in fail.
        Cloud.Execute("revoke");
        Branding.Current.SetString("OAuthClientIdString", "someone-else");
        // Seven seconds rather than the default five, because failure is detected by the periodic
        // keep-alive.
        await WaitFor(() => device.HookState == HookState.Failed, 7);
        Assert.False(device.IsReady);

        // Restoring the client id lets the next keep-alive sign in again and bring the device back
        // to OnHook.
        Branding.Current.SetString("OAuthClientIdString", "uc-desktop");
        await WaitFor(() => device.IsReady, 7);
        Assert.Equal(HookState.OnHook, device.HookState);
    }

    [Fact]
    public async Task MakeCallThroughTheApiOrTheClient()
    {
        var device = await Load();
        var call = await Telephony(device).MakeCallAsync(new PreparedNumber("101"), Api);
        // A call placed through the API starts as Connecting and outgoing, with the device's
        // number 100 as caller.
        Assert.Equal((CallState.Connecting, CallDirection.Outgoing, "100", "101"), (call.CallState, call.Direction, call.Caller.Tel, call.Called.Tel));
        Assert.Equal($"{call.HostId} answered", Cloud.Execute("answer " + call.HostId));
        await WaitForCall(device, call.HostId, CallState.Connected);

        var client = new DialingEndpoint(new DialingEndpointInfo("Client", "100", "", DeviceClass.Smartphone, false));
        // The "Client" endpoint does not dial; it throws with a webextel URL for the host to open.
        var ui = await Assert.ThrowsAsync<MakeCallThroughUiException>(() => Telephony(device).MakeCallAsync(new PreparedNumber("4155551234"), client));
        Assert.Equal("webextel://4155551234", ui.Url);
    }

    [Fact]
    public async Task AnswerHoldResumeDigitsHangup()
    {
        var device = await Load();
        var telephony = Telephony(device);
        var call = await WaitForCall(device, Ring("555"), CallState.Alerting);
        await telephony.Answer(call);
        await WaitForCall(device, call.HostId, CallState.Connected);
        await telephony.Hold(call);
        await WaitForCall(device, call.HostId, CallState.Held);
        await telephony.Unhold(call);
        await WaitForCall(device, call.HostId, CallState.Connected);
        await telephony.SendDigits(call, "1234");
        Assert.Contains($"{call.HostId} sent digits 1234", Log);
        await telephony.Hangup(call);
        await WaitForRemoval(device, call.HostId);

        // Once removed, the call is unknown to the service and hanging up again surfaces as a
        // user-facing error.
        var error = await Assert.ThrowsAsync<UserFriendlyException>(() => telephony.Hangup(call));
        Assert.Equal("Call not found.", error.Message);
    }

    [Fact]
    public async Task DeflectTransferConsultAndPickup()
    {
        var device = await Load();
        var telephony = Telephony(device);
        var ringing = await WaitForCall(device, Ring("555"), CallState.Alerting);
        await telephony.Deflect(ringing, new PreparedNumber("101"));
        await WaitForRemoval(device, ringing.HostId);

        var blind = await WaitForCall(device, Ring("556"), CallState.Alerting);
        await telephony.TransferBlind(blind, new PreparedNumber("102"), Api);
        await WaitForRemoval(device, blind.HostId);
        Assert.Equal(new[] { $"{ringing.HostId} diverted to 101", $"{blind.HostId} diverted to 102" }, Log.Where(l => l.Contains("diverted")));

        var held = await WaitForCall(device, Ring("557"), CallState.Alerting);
        await telephony.Answer(held);
        await WaitForCall(device, held.HostId, CallState.Connected);
        // Starting a consultation puts the original call on hold and returns the new outgoing
        // call.
        var consult = await telephony.TransferConsult(held, new PreparedNumber("103"), Api);
        await WaitForCall(device, held.HostId, CallState.Held);
        Cloud.Execute("answer " + consult.HostId);
        await WaitForCall(device, consult.HostId, CallState.Connected);
        await telephony.TransferComplete(held, consult);
        await WaitForRemoval(device, held.HostId, consult.HostId);
        Assert.Contains("557 and 103 now talk to each other", Log);

        var elsewhere = Ring("558", "103");
        // Picking up the call ringing at 103 brings it to this device as connected and incoming,
        // with the device's own 100 as the called number, not 103.
        await telephony.PickupCall(new PreparedNumber("103"), Api);
        var picked = await WaitForCall(device, elsewhere, CallState.Connected);
        Assert.Equal((CallDirection.Incoming, "558", "100"), (picked.Direction, picked.Caller.Tel, picked.Called.Tel));
    }

    [Fact]
    public async Task CallEventsFollowTheServiceStates()
    {
        var device = await Load();
        void Send(string id, string personality, string state, string name = "updated") => Cloud.Broadcast(new JObject
        {
            ["event"] = name,
            ["data"] = new JObject { ["callId"] = id, ["personality"] = personality, ["state"] = state, ["remoteParty"] = new JObject { ["number"] = "555" } }
        }.ToString());

        // Personality "terminator" makes an incoming call and "originator" an outgoing one.
        Send("in", "terminator", "alerting");
        var incoming = await WaitForCall(device, "in", CallState.Alerting);
        Assert.Equal((CallDirection.Incoming, "555", "100"), (incoming.Direction, incoming.Caller.Tel, incoming.Called.Tel));

        Send("out", "originator", "alerting");
        // An originator "alerting" state maps to Connecting, not Alerting.
        var outgoing = await WaitForCall(device, "out", CallState.Connecting);
        Assert.Equal((CallDirection.Outgoing, "100", "555"), (outgoing.Direction, outgoing.Caller.Tel, outgoing.Called.Tel));

        Send("out", "originator", "ringing");
        Cloud.Broadcast("not an event");
        Send("in", "terminator", "held");
        // Waiting for "in" to be held gives the earlier ringing event and non-JSON message time to
        // be handled, so the next check shows they left "out" Connecting.
        await WaitForCall(device, "in", CallState.Held);
        Assert.Equal(CallState.Connecting, outgoing.CallState);

        // A "deleted" event removes the call whatever state it carries.
        Send("in", "terminator", "disconnected", "deleted");
        await WaitForRemoval(device, "in");
        Send("out", "originator", "released", "deleted");
        await WaitForRemoval(device, "out");
    }

    [Fact]
    public async Task HistoryMapsPlacedReceivedAndMissedInTelephonyModeOnly()
    {
        var device = await Load();
        var items = await ((CallHistoryFeature<WebexDevice>)device.GetFeature(FeatureType.CallHistory)).FetchCallHistory();
        Assert.Equal(
            new[] { (CallDirection.Outgoing, true, "100", "101", "Alice Smith"), (CallDirection.Incoming, true, "+14155550123", "100", ""), (CallDirection.Incoming, false, "102", "100", "Bob Brown") },
            items.Select(i => (i.Direction, i.IsAnswered, i.CallerContact.Tel, i.CalledContact.Tel, (i.Direction == CallDirection.Outgoing ? i.CalledContact : i.CallerContact).DisplayName)));
        Assert.Equal(new DateTime(2026, 12, 1, 9, 15, 0, DateTimeKind.Utc), items[0].StartTimeUtc);

        var smartphone = await Load(DeviceClass.Smartphone);
        // In smartphone mode the history comes back empty.
        Assert.Empty(await ((CallHistoryFeature<WebexDevice>)smartphone.GetFeature(FeatureType.CallHistory)).FetchCallHistory());
    }
}
