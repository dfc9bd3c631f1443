#nullable disable
namespace Device.Webex.Client.DTO;

/// <summary>
/// Webhook list response.
/// </summary>
public class ListWebhookResponseDto : GenericItemsDto<WebhookDto>
{
}
