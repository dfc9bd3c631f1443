#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

/// <summary>
/// People list response.
/// </summary>
public class ListOfPeopleDto : GenericItemsDto<ListOfPeopleDto.ItemDto>
{
    /// <summary>
    /// One person.
    /// </summary>
    public class ItemDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("emails")]
        public string[] Emails { get; set; }

        [JsonProperty("phoneNumbers")]
        public PhoneNumberDto[] PhoneNumbers { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("nickName")]
        public string NickName { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// Address of the avatar image; absent when the person has none.
        /// </summary>
        [JsonProperty("avatar")]
        public string Avatar { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// A phone number, with a type such as "work" or "work_extension".
    /// </summary>
    public class PhoneNumberDto
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
