#nullable disable
namespace Device.Webex.Client.DTO;

/// <summary>
/// The signed-in person, as the people endpoint returns any person.
/// </summary>
public class ProfileDto : ListOfPeopleDto.ItemDto
{
}
