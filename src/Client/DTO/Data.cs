/*
 * Describes the call inside an event message: its identifiers, state, remote party, appearance and
 * timestamps.
 */
#nullable disable
using System;
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class Data
{
    [JsonProperty("eventType")]
    public string EventType { get; set; }

    [JsonProperty("eventTimestamp")]
    public DateTimeOffset EventTimestamp { get; set; }

    [JsonProperty("callId")]
    public string CallId { get; set; }

    [JsonProperty("callSessionId")]
    public string CallSessionId { get; set; }

    [JsonProperty("personality")]
    public string Personality { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("remoteParty")]
    public RemoteParty RemoteParty { get; set; }

    [JsonProperty("appearance")]
    public long Appearance { get; set; }

    [JsonProperty("created")]
    public DateTimeOffset Created { get; set; }

    /// <summary>
    /// Answered and Disconnected cannot be null, so when the JSON omits them they read as
    /// default(DateTimeOffset), which is DateTimeOffset.MinValue, and cannot be told apart from
    /// that value.
    /// </summary>
    [JsonProperty("answered")]
    public DateTimeOffset Answered { get; set; }

    [JsonProperty("disconnected")]
    public DateTimeOffset Disconnected { get; set; }
}
