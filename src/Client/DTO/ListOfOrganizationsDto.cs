#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

/// <summary>
/// Organization list response.
/// </summary>
public class ListOfOrganizationsDto : GenericItemsDto<ListOfOrganizationsDto.ItemDto>
{
    /// <summary>
    /// One organization.
    /// </summary>
    public class ItemDto
    {
        /// <summary>
        /// Absent when the organization has no calling.
        /// </summary>
        [JsonProperty("xsiActionsEndpoint")]
        public string XsiActionsEndpoint { get; set; }
    }
}
