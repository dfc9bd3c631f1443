/*
 * Maps Webex person records and the signed-in user to peer availability and profiles, with every
 * REST call made under the device connection's reader lock. Person records are cached in
 * _peerInfos by peer id. Both searches and lookups fill the cache; profile fetches may reuse it,
 * while monitoring always refreshes it. MonitorPeers runs on each keep-alive tick after Initialize
 * and throttles itself by a configured interval. It raises an event when the user's own
 * availability changes and updates each monitored peer's availability from its status string.
 */
using Device.Webex.Client.DTO;

namespace Device.Webex;

partial class WebexDevice
{
    class WebexPeerFeature : PeerFeature<WebexDevice>
    {
        /// <summary>
        /// A searched peer's id is this prefix plus the Webex person id. GetDetailsByPeer strips
        /// the prefix to look the person up directly.
        /// </summary>
        private const string WebexIdPrefix = "webex-id:";
        public WebexPeerFeature(WebexDevice parent) : base(parent)
        {
        }

        public override Task<AvailabilityPair> FetchMyAvailability()
        {
            return Device.Connection.ReaderLockForResult<AvailabilityPair>(
                async (o) => {
                    var profile = await o.RestClient.GetMe();
                    // A status missing from the map falls back to the base implementation's
                    // result.
                    if (StatusToAvailabilityMap.TryGetValue(profile.Status, out var availability))
                        return new AvailabilityPair(availability);

                    return await base.FetchMyAvailability();
                });
        }

        public override PeerFeatureCap[] Caps => new[] { PeerFeatureCap.Profiles };

        /// <summary>
        /// The interval is read from branding once, on first access, through Lazy.
        /// </summary>
        private Lazy<int> PeerMonitorIntervalSeconds { get; } = new(() => Branding.Current.GetString("WebexPeerMonitorIntervalSecondsInteger").ToSafe(1));

        /// <summary>
        /// Resolves a person record in a fixed order. First comes the cached entry, used only when
        /// force is false. Then the person id from a prefixed peer id, then the first match by
        /// email, then the first match by display name. For example, peer id "webex-id:abc" calls
        /// GetPeopleById("abc"). A found record overwrites the cache entry; when nothing is found,
        /// the cache is left alone and null is returned.
        /// </summary>
        private Task<ListOfPeopleDto.ItemDto> GetDetailsByPeer(Peer peer, bool force = true)
        {
            return Device.Connection.ReaderLockForResult<ListOfPeopleDto.ItemDto>(
                async (o) => {
                    ListOfPeopleDto.ItemDto itemDto = null;
                    if (!force && _peerInfos.TryGetValue(peer.Id, out var info) && info != null)
                        return info;

                    if (peer.Id.StartsWith(WebexIdPrefix))
                    {
                        var strippedId = peer.Id.StripPrefix(WebexIdPrefix);
                        itemDto = await o.RestClient.GetPeopleById(strippedId);
                    }
                    else if(peer.EmailAddress.IsEmailString())
                        itemDto = (await o.RestClient.GetPeople(email: peer.EmailAddress)).Items.ToEnumerableWithNullCheck().FirstOrDefault();
                    else if (!(peer.Contact?.DisplayName).IsNullOrEmpty())
                        itemDto = (await o.RestClient.GetPeople(displayName: peer.Contact.DisplayName)).Items.ToEnumerableWithNullCheck().FirstOrDefault();

                    if (itemDto == null)
                        return null;
                    _peerInfos[peer.Id] = itemDto;
                    return itemDto;
                });
        }

        public async Task MonitorPeers()
        {
            // Returns early until the interval has passed since the last completed pass or since
            // Initialize. _lastMonitored is set only at the end, so a pass that throws before then
            // is tried again on the next tick.
            if ((DateTime.UtcNow - _lastMonitored).TotalSeconds < PeerMonitorIntervalSeconds.Value)
                return;

            var avail = await FetchMyAvailability();
            // The change event fires only when the fetched value differs from the stored one.
            if (!avail.Equals(_myAvailability))
            {
                _myAvailability = avail;
                OnMyAvailabilityChanged(avail);
            }

            // Monitored peers are looked up in parallel, each wrapped in TaskUtils.WaitSilent, and
            // the results are awaited together. Each lookup uses the default force, so it skips
            // the cache.
            await Task.WhenAll(GetMonitoredPeers(false)
                .Select(s => TaskUtils.WaitSilent(
                    async () =>
                    {
                        var dto = await GetDetailsByPeer(s.ToPeer(this));
                        if (dto == null)
                            return;

                        // A status missing from the map leaves the peer's stored availability
                        // unchanged.
                        if (StatusToAvailabilityMap.TryGetValue(dto.Status, out var availability))
                            s.Info.UpdateFrom(DictionaryUtils.CreateDictionaryAndAdd("Availability", new AvailabilityPair(availability)));
                    })));
            _lastMonitored = DateTime.UtcNow;
        }

        protected override async Task<MonitorResult> InnerMonitorPeer(Peer peer)
        {
            // Uses a forced lookup, so a peer counts as valid only if Webex returns a person
            // record for it now.
            return (await GetDetailsByPeer(peer)) == null ? MonitorResult.Invalid : MonitorResult.Valid;
        }

        protected override Task InnerUnmonitorPeer(Peer peer)
        {
            // Nothing is subscribed per peer, so there is nothing to release.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Searches by email and the first of the given names. Each result is cached under its
        /// prefixed id, so a later FetchPeerProfile for that peer is served from the cache.
        /// </summary>
        public override Task<Peer[]> SearchPeers(SearchParameters p)
        {
            return Device.Connection.ReaderLockForResult<Peer[]>(
                async (o) => (await o.RestClient.GetPeople(p.EmailAddress, p.Names.FirstOrDefault()))
                    .Items.Select(s =>
                    {
                        // Takes the first phone number and the first email, if any exist.
                        var tel = s.PhoneNumbers.ToEnumerableWithNullCheck().Select(f => f.Value).FirstOrDefault();
                        var email = s.Emails.ToEnumerableWithNullCheck().FirstOrDefault();
                        var contact = Device.CreateContact(
                            new ContactInfo(tel, s.DisplayName)
                            {
                                FirstName = s.FirstName,
                                LastName = s.LastName,
                                InternalInfo = new ContactInfo.InternalContactInfo()
                                {
                                    Email = email
                                }
                            });
                        var id = WebexIdPrefix + s.Id;
                        _peerInfos[id] = s;
                        return new Peer(this, id, contact, emailAddress:email);
                    })
                    .ToArray());
        }

        public override Task<Peer[]> FetchPeers()
        {
            throw new MaximumPeerFetchSizeExceededException(0, 0);
        }

        public override Task<Peer> FetchPeerById(string id)
        {
            throw new NotSupportedException();
        }

        public override async Task<PeerProfile> FetchPeerProfile(Peer peer)
        {
            // Passes force false, so peers already found by search or monitoring are served from
            // the cache without a person request.
            var dto = await GetDetailsByPeer(peer, false);
            if (dto == null)
                return null;

            return await Device.Connection.ReaderLockForResult<PeerProfile>(
                async (o) =>
                {
                    byte[] bytes = null;
                    // The avatar is downloaded only when a URL is present; otherwise Photo stays
                    // null.
                    if (!dto.Avatar.IsNullOrEmpty())
                        bytes = await o.RestClient.DownloadAvatar(dto.Avatar);
                    return new PeerProfile
                    {
                        Fullname = dto.DisplayName,
                        Nickname = dto.NickName,
                        Photo = bytes.IfNull(() => null, bytes => new RawImage(bytes))
                    };
                });
        }

        public override Task<PeerProfile> FetchMyProfile()
        {
            return Device.Connection.ReaderLockForResult<PeerProfile>(
                async (o) =>
                {
                    var profile = await o.RestClient.GetMe();
                    RawImage photo = null;
                    if (!profile.Avatar.IsNullOrEmpty())
                        photo = new RawImage(await o.RestClient.DownloadAvatar(profile.Avatar));
                    return new PeerProfile
                    {
                        Fullname = profile.DisplayName,
                        Nickname = profile.NickName,
                        Photo = photo
                    };
                });
        }

        public async Task Initialize()
        {
            // Stores the baseline availability without raising the change event. It also resets
            // the timer, so MonitorPeers skips its work until one interval has passed.
            _myAvailability = await FetchMyAvailability();
            _lastMonitored = DateTime.UtcNow;
        }

        AvailabilityPair _myAvailability;
        DateTime _lastMonitored;
        /// <summary>
        /// Concurrent because the parallel lookups in MonitorPeers write entries at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, ListOfPeopleDto.ItemDto> _peerInfos = new();

        /// <summary>
        /// The comparer is case-insensitive, so "Active" and "active" both map to Available.
        /// </summary>
        private static readonly Dictionary<string, Availability> StatusToAvailabilityMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "active",          Availability.Available },
            { "call",            Availability.OnTelephone },
            { "meeting",         Availability.InConference },
            { "presenting",      Availability.Presenting },
            { "DoNotDisturb",    Availability.DoNotDisturb },
            { "inactive",        Availability.Offline},
            { "OutOfOffice",     Availability.Away },
            { "pending",         Availability.InCall},
            { "unknown",         Availability.Unknown},
        };
    }
}
