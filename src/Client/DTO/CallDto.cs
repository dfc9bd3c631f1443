/*
 * Holds the call and session identifiers returned as JSON by the dial request.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class CallDto
{
    [JsonProperty("callId")]
    public string CallId { get; set; }

    [JsonProperty("callSessionId")]
    public string CallSessionId { get; set; }
}
