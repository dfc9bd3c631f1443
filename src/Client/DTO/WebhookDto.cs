/*
 * Reads a webhook's id and name from JSON; the webhook list response holds these as its items.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

/// <summary>
/// A registered webhook.
/// </summary>
public class WebhookDto
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
}
