// The host's part, for running the plug-in here with no host: sets what a host sets for the
// calling-service stand-in on the port given (5080 when missing), signs in through
// WebexProvider, loads WebexDevice in telephony mode and runs one typed command a line against its
// features, printing call and availability changes as they come.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Device.Webex;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using WebexCloud;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
HostSettings.Apply(port);
UcEnvironment.NoUi = true;

using var provider = new WebexProvider();
var credentials = await provider.ProvideCredentials(new LoginCredentials(), provider.Id, false);
Console.WriteLine($"signed in as {credentials.Username}, server {credentials.Server}");
var user = await provider.GetUserProfile(credentials);
Console.WriteLine($"user: {user.Name} <{user.Email}>, internal {user.InternalTel}, external {user.ExternalTel}");
var profiles = await provider.GetDeviceProfiles(credentials);
foreach (var profile in profiles)
    Console.WriteLine($"device profile {profile.Id}: {profile.DeviceName}, {profile.DeviceClass}, extension {profile.Extension}, endpoints {string.Join(", ", profile.DialingEndpoints.Select(d => d.Id))}");

var device = new WebexDevice();
var ready = new TaskCompletionSource<bool>();
// Subscribed before Load so that a ready report raised while loading is not missed.
device.StateChanged += (_, _) =>
{
    Console.WriteLine($"device {(device.IsReady ? "ready" : "not ready")}, {device.HookState}");
    if (device.IsReady)
        ready.TrySetResult(true);
};
await device.Load(new DeviceLoadInfo { DeviceClass = DeviceClass.Telephony, OwnerName = user.Name, InternalTel = user.InternalTel, ExternalTel = user.ExternalTel });
await ready.Task;

// Each cast assumes the device returns these exact feature types for the given keys.
var telephony = (TelephonyFeature<WebexDevice>)device.GetFeature(FeatureType.Telephony);
var peers = (PeerFeature<WebexDevice>)device.GetFeature(FeatureType.Peer);
var history = (CallHistoryFeature<WebexDevice>)device.GetFeature(FeatureType.CallHistory);
// Endpoints come only from the first device profile, so at least one profile is needed; the keys
// are endpoint ids, and commands look them up by the words "API" or "Client".
var endpoints = profiles[0].DialingEndpoints.ToDictionary(d => d.Id, d => new DialingEndpoint(d));
// Peers returned by search, keyed by id, so that monitor and profile can reuse a found peer with
// its contact instead of building a new one.
var found = new Dictionary<string, Peer>();
string Show(Call c) => $"call {c.HostId}: {c.CallState}, {c.Direction}, {c.Caller?.Tel} -> {c.Called?.Tel}, can {c.Actions}";
// A call that is no longer in the hub's list when its change arrives is printed as removed.
telephony.CallHub.CallChanged += (_, c) => Console.WriteLine(telephony.CallHub.Calls.Contains(c) ? Show(c) : $"call {c.HostId} removed");
peers.MyAvailabilityChanged += (_, a) => Console.WriteLine($"my availability: {a.Availability}");
// Info gives null for a key it does not hold, so a peer with no availability yet prints an empty
// value.
peers.PeerChanged += (_, p) => Console.WriteLine($"{p.Id}: {((AvailabilityPair)p.Info["Availability"])?.Availability}");

// Looks for a listed call whose HostId equals the typed id; an id not in the hub is passed to
// CreateCall with CallState.None, so the command still gets a call.
Call CallOf(string id) => telephony.CallHub.Calls.FirstOrDefault(c => c.HostId == id) ?? telephony.CreateCall(new CallUpdateInfo(id, CallState.None));
// A searched id wins; otherwise text with "@" becomes a peer whose id and email are that text and
// whose contact is null, and any other text, such as "Bob Lee", becomes a contact with that
// display name and no number.
Peer PeerOf(string text) => found.TryGetValue(text, out var peer) ? peer
    : text.Contains("@") ? new Peer(peers, text, null, text) : new Peer(peers, text, device.CreateContact(new ContactInfo(null, text)));
void ShowProfile(PeerProfile p) => Console.WriteLine(p == null ? "no profile" : $"{p.Fullname} ({p.Nickname}), photo {p.Photo?.Bytes.Length ?? 0} bytes");

Console.WriteLine("commands: dial NUMBER [API|Client], answer ID, hangup ID, hold ID, resume ID, dtmf ID DIGITS, deflect ID NUMBER, transfer ID NUMBER, "
                  + "consult ID NUMBER, complete HELD_ID ID, pickup NUMBER, calls, history, search EMAIL|NAME, monitor ID|EMAIL|NAME, profile ID|EMAIL|NAME, me, availability, quit");
string line;
// Stops at end of input or at a line that is exactly "quit"; " quit" splits into the word "quit"
// and reaches the unknown-command branch.
while ((line = Console.ReadLine()) != null && line != "quit")
{
    // Repeated spaces give no empty words; a blank line gives no words, so FirstOrDefault yields
    // null and the default branch runs.
    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    // The words after the command, joined by single spaces: "search  Ann   Lee" gives "Ann Lee".
    var rest = string.Join(" ", words.Skip(1));
    // A missing argument (IndexOutOfRangeException) or an unknown endpoint word
    // (KeyNotFoundException) lands in the catch below, and the loop goes on.
    try
    {
        switch (words.FirstOrDefault())
        {
            case "dial":
                // "dial 100" uses the API endpoint; "dial 100 Client" uses the endpoint with id
                // Client.
                var call = await telephony.MakeCallAsync(new PreparedNumber(words[1]), endpoints[words.Length > 2 ? words[2] : "API"]);
                Console.WriteLine("dialed: " + Show(call));
                break;
            case "answer": await telephony.Answer(CallOf(words[1])); break;
            case "hangup": await telephony.Hangup(CallOf(words[1])); break;
            case "hold": await telephony.Hold(CallOf(words[1])); break;
            case "resume": await telephony.Unhold(CallOf(words[1])); break;
            case "dtmf": await telephony.SendDigits(CallOf(words[1]), words[2]); break;
            case "deflect": await telephony.Deflect(CallOf(words[1]), new PreparedNumber(words[2])); break;
            case "transfer": await telephony.TransferBlind(CallOf(words[1]), new PreparedNumber(words[2]), endpoints["API"]); break;
            case "consult":
                Console.WriteLine("consulting: " + Show(await telephony.TransferConsult(CallOf(words[1]), new PreparedNumber(words[2]), endpoints["API"])));
                break;
            // The held call's id comes first, then the id of the other call.
            case "complete": await telephony.TransferComplete(CallOf(words[1]), CallOf(words[2])); break;
            case "pickup": await telephony.PickupCall(new PreparedNumber(words[1]), endpoints["API"]); break;
            case "calls":
                foreach (var c in telephony.CallHub.Calls)
                    Console.WriteLine(Show(c));
                break;
            case "history":
                foreach (var item in await history.FetchCallHistory())
                    Console.WriteLine($"{item.StartTimeUtc:u} {item.Direction} {(item.IsAnswered ? "answered" : "missed")}: {item.CallerContact?.Tel} '{item.CallerContact?.DisplayName}' -> {item.CalledContact?.Tel} '{item.CalledContact?.DisplayName}'");
                break;
            case "search":
                // Any "@" makes the whole rest an email search; otherwise the rest is one name.
                var search = rest.Contains("@") ? new SearchParameters { EmailAddress = rest } : new SearchParameters { Names = new[] { rest } };
                foreach (var peer in await peers.SearchPeers(search))
                {
                    found[peer.Id] = peer;
                    Console.WriteLine($"{peer.Id}: {peer.Contact.DisplayName} ({peer.Contact.Info.FirstName} {peer.Contact.Info.LastName}) <{peer.EmailAddress}>, tel {peer.Contact.Tel}");
                }
                break;
            case "monitor": Console.WriteLine(await peers.MonitorPeer(PeerOf(rest))); break;
            case "profile": ShowProfile(await peers.FetchPeerProfile(PeerOf(rest))); break;
            case "me": ShowProfile(await peers.FetchMyProfile()); break;
            case "availability": Console.WriteLine((await peers.FetchMyAvailability()).Availability); break;
            default: Console.WriteLine("unknown command"); break;
        }
    }
    catch (Exception e)
    {
        // The message of the first UserFriendlyException found in the exception or its inner chain
        // is shown; without one, the outer exception's own message.
        Console.WriteLine("error: " + (e.FindException<UserFriendlyException>() ?? e).Message);
    }
}

// Reached only after quit or end of input; an exception outside the loop's try ends the program
// before this.
await device.Unload();
device.Dispose();
