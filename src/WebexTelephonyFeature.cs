/*
 * Carries out call control through the REST client under the connection's reader lock, identifying
 * calls by their host id. It also turns websocket call events into CallHub updates. Dialing from
 * the "Client" endpoint hands a webextel URI to the shell, or throws when there is no UI, instead
 * of using REST. Events without data or with an unmapped state are ignored, and "deleted" events
 * remove the call.
 */
using System.Diagnostics;
using Device.Webex.Client.DTO;

namespace Device.Webex;

partial class WebexDevice
{
    class WebexTelephonyFeature : TelephonyFeature<WebexDevice>
    {
        public WebexTelephonyFeature(WebexDevice device) : base(device)
        {
        }

        public override Call CreateCall(CallUpdateInfo info) => new WebexCall(this, info);
        protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null)
        {
            return Device.Connection.ReaderLockForResult<Call>(async (o) =>
            {
                // The "Client" endpoint returns no call object; the call becomes known only
                // through later websocket events.
                if (dialingEndpoint.Id == "Client")
                {
                    string startStr = $"webextel://{destination.DialString}";

                    if (UcEnvironment.NoUi)
                    {
                        // Without a UI, the URI is passed in the exception so the caller can start
                        // it elsewhere.
                        throw new MakeCallThroughUiException(startStr);
                    }
                    Process.Start(new ProcessStartInfo(startStr) { UseShellExecute = true });
                    return null;
                }

                var dto = await o.RestClient.Dial(destination.DialString);
                // A REST dial registers the call at once as Connecting under the returned call id,
                // with the owner as caller. Websocket events carrying the same id then update that
                // entry.
                return CallHub.UpdateCall(new CallUpdateInfo(dto.CallId, CallState.Connecting)
                {
                    Direction = CallDirection.Outgoing,
                    Called = Device.CreateContact(new ContactInfo(destination.DialString)),
                    Caller = Device.OwnerContactInt
                }, UpdateCallAction.Set);
            });
        }

        public override Task SendDigits(Call call, string digits)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.TransmitDtmf(call.HostId, digits));
        }

        public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
        {
            return Device.Connection.ReaderLockForResult<Call>(async (o) =>
            {
                // Returns null; the picked-up call appears only through websocket events.
                await o.RestClient.Pickup(destination.DialString);
                return null;
            });
        }

        protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.Answer(call.HostId));
        }

        public override Task Hangup(Call call)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.Hangup(call.HostId));
        }

        public override Task Hold(Call call)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.Hold(call.HostId));
        }

        protected override Task InnerUnhold(Call call)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.Resume(call.HostId));
        }

        public override Task Deflect(Call call, PreparedNumber destination)
        {
            // Deflect and blind transfer both use the same Divert request.
            return Device.Connection.ReaderLock((o) => o.RestClient.Divert(call.HostId, destination.DialString));
        }

        public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
        {
            return Device.Connection.ReaderLock((o) => o.RestClient.Divert(call.HostId, destination.DialString));
        }

        public override Task<Call> TransferConsult(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
        {
            return base.TransferConsult(call, destination, dialingEndpoint);
        }

        public override Task TransferComplete(Call heldcall, Call call)
        {
            // The held call's id comes first, followed by the active call's id.
            return Device.Connection.ReaderLock((o) => o.RestClient.Transfer(heldcall.HostId, call.HostId));
        }

        internal void ProcessCallEvent(CallEventDto callEvent)
        {
            // Events without data carry no call id, so they are ignored.
            if (callEvent.Data == null)
            {
                return;
            }

            var id = callEvent.Data.CallId;
            // A "deleted" event removes the call by host id, whatever its state.
            if (callEvent.Event == "deleted")
            {
                CallHub.RemoveCallByHostId(id);
                return;
            }

            // Unmapped state strings give default(CallState), and events whose state is None are
            // dropped.
            var state = CallStateMap.GetValueOrDefault(callEvent.Data.State);
            if (state == CallState.None)
            {
                return;
            }

            // Any personality other than "originator" counts as incoming. Incoming calls make the
            // remote party the caller; outgoing ones make the owner the caller. For example, an
            // originator event with remote number "123" gives caller = owner tel and called =
            // "123".
            bool isIncoming = callEvent.Data.Personality != "originator";
            string callerTel = isIncoming ? callEvent.Data.RemoteParty?.Number : Device.OwnerContactInt.Tel;
            string calledTel = isIncoming ? Device.OwnerContactInt.Tel : callEvent.Data.RemoteParty?.Number;

            var caller = Device.CreateContact(new ContactInfo(callerTel));
            var called = Device.CreateContact(new ContactInfo(calledTel));
            // An alerting state on an outgoing call is reported as Connecting, so Alerting reaches
            // CallHub only for incoming calls.
            if (state == CallState.Alerting && !isIncoming)
            {
                state = CallState.Connecting;
            }

            CallHub.UpdateCall(
                new CallUpdateInfo(id, state)
                {
                    Direction = isIncoming ? CallDirection.Incoming : CallDirection.Outgoing,
                    Called = called,
                    Caller = caller
                }, UpdateCallAction.Set);
        }

        /// <summary>
        /// The comparer is case-insensitive. "answered" and "resumed" map to Connected, just like
        /// "connected".
        /// </summary>
        private static readonly Dictionary<string, CallState> CallStateMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "alerting", CallState.Alerting },
            { "originated", CallState.Dialing },
            { "connecting", CallState.Proceeding },
            { "connected", CallState.Connected },
            { "answered", CallState.Connected },
            { "held", CallState.Held },
            { "resumed", CallState.Connected },
            { "disconnected", CallState.Disconnected }
        };
    }
}
