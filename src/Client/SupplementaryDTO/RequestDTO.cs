/*
 * Request body for the supplementary service; it carries the API URL under the key webex_api_url.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.SupplementaryDTO;

public class RequestDTO
{
    [JsonProperty("webex_api_url")]
    public string WebexUrl { get; set; }
}
