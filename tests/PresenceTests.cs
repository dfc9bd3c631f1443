using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Device.Webex;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using Xunit;

namespace Tests;

public class PresenceTests : StandInTests
{
    private static PeerFeature<WebexDevice> Peers(WebexDevice device) => (PeerFeature<WebexDevice>)device.GetFeature(FeatureType.Peer);

    private static Peer ByName(PeerFeature<WebexDevice> peers, string name) => new(peers, name, peers.Device.CreateContact(new UC.Common.ContactInfo(null, name)));

    [Fact]
    public async Task MyAvailabilityMapsTheStatusAndTheKeepAliveReportsChanges()
    {
        var peers = Peers(await Load());
        Assert.Equal(Availability.Available, (await peers.FetchMyAvailability()).Availability);
        Cloud.Execute("status pat.jones@example.com donotdisturb");
        Assert.Equal(Availability.DoNotDisturb, (await peers.FetchMyAvailability()).Availability);
        Cloud.Execute("status pat.jones@example.com busy");
        // A busy status has no match and gives Unknown.
        Assert.Equal(Availability.Unknown, (await peers.FetchMyAvailability()).Availability);

        AvailabilityPair changed = null;
        // The handler is attached after the fetches, so only the later change to call can set it;
        // it arrives without another fetch and maps to OnTelephone.
        peers.MyAvailabilityChanged += (_, a) => changed = a;
        Cloud.Execute("status pat.jones@example.com call");
        await WaitFor(() => changed != null, 7);
        Assert.Equal(new AvailabilityPair(Availability.OnTelephone), changed);
    }

    [Fact]
    public async Task MonitoredPeersAreFoundByIdEmailOrNameAndUpdatedEachPass()
    {
        var peers = Peers(await Load());
        var alice = new Peer(peers, "alice", null, "alice.smith@example.com");
        // Carol is given only by id, Alice only by email and Bob only by display name; a ghost
        // email or an unknown name is refused as Invalid.
        var carol = new Peer(peers, "webex-id:p-carol", null);
        Assert.Equal(MonitorResult.Valid, await peers.MonitorPeer(alice));
        Assert.Equal(MonitorResult.Valid, await peers.MonitorPeer(ByName(peers, "Bob Brown")));
        Assert.Equal(MonitorResult.Valid, await peers.MonitorPeer(carol));
        Assert.Equal(MonitorResult.Invalid, await peers.MonitorPeer(new Peer(peers, "ghost", null, "ghost@example.com")));
        Assert.Equal(MonitorResult.Invalid, await peers.MonitorPeer(ByName(peers, "Nobody")));

        var seen = new ConcurrentDictionary<string, Availability>();
        peers.PeerChanged += (_, p) => seen[p.Id] = ((AvailabilityPair)p.Info["Availability"]).Availability;
        ((Newtonsoft.Json.Linq.JArray)Cloud.Data["people"]).RemoveAt(3);
        // With the fourth person, Carol, gone from the served list, each pass reports only Alice
        // and Bob, and Carol never.
        await WaitFor(() => seen.Count == 2, 7);
        Assert.Equal(Availability.OnTelephone, seen["alice"]);
        Assert.Equal(Availability.DoNotDisturb, seen["Bob Brown"]);

        Cloud.Execute("status alice.smith@example.com meeting");
        // A meeting status maps to InConference on a later pass.
        await WaitFor(() => seen["alice"] == Availability.InConference, 7);
        Assert.False(seen.ContainsKey(carol.Id));
    }

    [Fact]
    public async Task SearchByEmailOrNameGivesPeersThatLaterLookupsUseById()
    {
        var peers = Peers(await Load());
        var alice = Assert.Single(await peers.SearchPeers(new SearchParameters { EmailAddress = "alice.smith@example.com" }));
        // Search results carry the service id behind webex-id:, the email and a phone number, and
        // the contact splits the display name into first and last names.
        Assert.Equal(("webex-id:p-alice", "alice.smith@example.com", "+14085550101"), (alice.Id, alice.EmailAddress, alice.Contact.Tel));
        Assert.Equal(("Alice Smith", "Alice", "Smith", "alice.smith@example.com"), (alice.Contact.DisplayName, alice.Contact.Info.FirstName, alice.Contact.Info.LastName, alice.Contact.Info.InternalInfo.Email));

        // Names match as a case-insensitive prefix of the display name, so bo finds Bob Brown
        // alone.
        var bob = Assert.Single(await peers.SearchPeers(new SearchParameters { Names = new[] { "bo" } }));
        Assert.Equal("webex-id:p-bob", bob.Id);

        ((Newtonsoft.Json.Linq.JArray)Cloud.Data["people"]).RemoveAt(1);
        // With the second person now removed from the served list, the searched peers still give
        // Alice's profile and let Bob be monitored.
        Assert.Equal("Alice Smith", (await peers.FetchPeerProfile(alice)).Fullname);
        Assert.Equal(MonitorResult.Valid, await peers.MonitorPeer(bob));
    }

    [Fact]
    public async Task ProfilesOfPeersAndMine()
    {
        var peers = Peers(await Load());
        var carol = await peers.FetchPeerProfile(new Peer(peers, "carol", null, "carol.white@example.com"));
        Assert.Equal(("Carol White", "Carol"), (carol.Fullname, carol.Nickname));
        // Carol's photo is the decoded avatar stored under her id; Bob has none, so his profile
        // has no photo, and an unknown name gives no profile at all.
        Assert.Equal(Convert.FromBase64String((string)Cloud.Data["avatars"]["p-carol"]), carol.Photo.Bytes);
        Assert.Null((await peers.FetchPeerProfile(ByName(peers, "Bob Brown"))).Photo);
        Assert.Null(await peers.FetchPeerProfile(ByName(peers, "Nobody")));

        var me = await peers.FetchMyProfile();
        Assert.Equal(("Pat Jones", "PJ", 69), (me.Fullname, me.Nickname, me.Photo.Bytes.Length));
    }

    [Fact]
    public async Task FetchingAllPeersOrAPeerByIdIsNotOffered()
    {
        // A device that was never loaded suffices: fetching all peers throws the size exception
        // and fetching by id is not supported.
        var peers = Peers(new WebexDevice());
        await Assert.ThrowsAsync<MaximumPeerFetchSizeExceededException>(() => peers.FetchPeers());
        await Assert.ThrowsAsync<NotSupportedException>(() => peers.FetchPeerById("webex-id:p-alice"));
    }
}
