/*
 * Describes the other side of a call in an event: its number, privacy flag and call type.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class RemoteParty
{
    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("privacyEnabled")]
    public bool PrivacyEnabled { get; set; }

    [JsonProperty("callType")]
    public string CallType { get; set; }
}
