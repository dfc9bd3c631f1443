/*
 * Carries the message and tracking id from a Webex error body; WebexClient wraps it in a
 * WebexException.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class ErrorDto
{
    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("trackingId")]
    public string TrackingId { get; set; }
}
