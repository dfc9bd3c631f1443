/*
 * Base for list responses whose JSON puts its results in an items array.
 */
#nullable disable
using Newtonsoft.Json;

namespace Device.Webex.Client.DTO;

public abstract class GenericItemsDto<T>
    where T : class, new()
{
    [JsonProperty("items")]
    public T[] Items { get; set; }
}
