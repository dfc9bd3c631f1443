/*
 * Turns the call history from the REST client into CallHistoryItem records. Each entry's type
 * string decides the direction, the answered flag and which side is the device owner. Outside
 * telephony mode it returns an empty array and never uses the connection.
 */
using Device.Webex.Client.DTO;

namespace Device.Webex;

partial class WebexDevice
{
    class WebexCallHistoryFeature : CallHistoryFeature<WebexDevice>
    {
        public WebexCallHistoryFeature(WebexDevice device) : base(device)
        {
        }

        public override Task<CallHistoryItem[]> FetchCallHistory()
        {
            // TelephonyMode is set in InnerLoad from the device class, so a non-telephony device
            // never issues a history request.
            if (!Device.TelephonyMode)
                return Task.FromResult(Array.Empty<CallHistoryItem>());

            // Runs under the connection's reader lock, so DropConnection or
            // CreateConnectionIfNeeded cannot replace the REST client while the request is in
            // progress.
            return Device.Connection.ReaderLockForResult(
                async (o) =>
                {
                    var itemsDto = await o.RestClient.GetCallHistory();
                    return itemsDto.Items.ToEnumerableWithNullCheck()
                        .Select(s =>
                        {
                            Contact caller, called;
                            var direction = CallDirection.Outgoing;
                            bool isAnswered = true;
                            var name = s.Name;
                            // A name of "Unavailable" becomes empty, so the contact is created
                            // with no display name.
                            if (name == "Unavailable")
                                name = "";
                            // Only "placed" counts as outgoing. Every other type, "missed"
                            // included, is incoming, and only "missed" marks the call unanswered.
                            // For example, type "received" gives Incoming with IsAnswered true.
                            if (s.Type == "placed")
                            {
                                caller = Device.OwnerContactInt;
                                called = Device.CreateContact(new ContactInfo(s.Number, name));
                            }
                            else
                            {
                                caller = Device.CreateContact(new ContactInfo(s.Number, name));
                                called = Device.OwnerContactInt;
                                direction = CallDirection.Incoming;
                                isAnswered = s.Type != "missed";
                            }

                            // The entry time's string form is the item's identifier, so two
                            // entries with the same timestamp get the same id.
                            return new CallHistoryItem(s.Time.ToString())
                            {
                                StartTimeUtc = s.Time.UtcDateTime,
                                CalledContact = called,
                                CallerContact = caller,
                                Direction = direction,
                                IsAnswered = isAnswered
                            };
                        })
                        .ToArray();
                });
        }
    }
}
