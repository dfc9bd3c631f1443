/*
 * Maps one JSON call event message to typed fields, with the call details nested under data.
 * Newtonsoft binds each property by its JsonProperty name, so renaming a C# property does not
 * change which JSON key it reads.
 */
#nullable disable
using System;
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class CallEventDto
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("targetUrl")]
    public Uri TargetUrl { get; set; }

    [JsonProperty("resource")]
    public string Resource { get; set; }

    [JsonProperty("event")]
    public string Event { get; set; }

    [JsonProperty("orgId")]
    public string OrgId { get; set; }

    [JsonProperty("createdBy")]
    public string CreatedBy { get; set; }

    [JsonProperty("appId")]
    public string AppId { get; set; }

    [JsonProperty("ownedBy")]
    public string OwnedBy { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    /// <summary>
    /// Created is a non-nullable DateTimeOffset, so a missing value reads as the type's default
    /// rather than null.
    /// </summary>
    [JsonProperty("created")]
    public DateTimeOffset Created { get; set; }

    [JsonProperty("actorId")]
    public string ActorId { get; set; }

    [JsonProperty("data")]
    public Data Data { get; set; }
}
