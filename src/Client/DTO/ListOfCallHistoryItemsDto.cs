/*
 * Reads the call history list, where each entry gives a type, party name and number, privacy flag
 * and time.
 */
#nullable disable
using System;
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public class ListOfCallHistoryItemsDto : GenericItemsDto<ListOfCallHistoryItemsDto.ItemDto>
{
    /// <summary>
    /// The base class supplies the Items array of these entries, and a missing items key leaves it
    /// null.
    /// </summary>
    public class ItemDto
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("privacyEnabled")]
        public bool PrivacyEnabled { get; set; }

        [JsonProperty("time")]
        public DateTimeOffset Time { get; set; }
    }
}
