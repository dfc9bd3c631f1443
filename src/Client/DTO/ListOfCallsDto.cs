#nullable disable
namespace Device.Webex.Client.DTO;

/// <summary>
/// Active calls list response; each item has the call details that an event carries.
/// </summary>
public class ListOfCallsDto : GenericItemsDto<Data>
{
}
