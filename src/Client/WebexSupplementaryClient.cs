/*
 * Requests the people list from a separate helper service, which defaults to localhost. It posts
 * the configured API URL as JSON and reads the answer as ListOfPeopleDto. No bearer token is sent
 * and no Webex error mapping is applied.
 */
#nullable disable
using System.Net.Http;
using System.Threading.Tasks;
using Device.Webex.Client.DTO;
using Device.Webex.Client.SupplementaryDTO;
using static UC.Common.Extensions.HttpClientExtensions;
using UC.Common.Networking;

namespace Device.Webex.Client;

public class WebexSupplementaryClient : System.IDisposable
{
    private readonly string _webexUrl;
    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;

    public WebexSupplementaryClient(string webexUrl, string baseUrl = "http://localhost")
    {
        _webexUrl = webexUrl;
        _baseUrl = baseUrl;
        _httpClient = HttpClientFactory.Default.CreateHttpClient();
    }

    public Task<ListOfPeopleDto> GetPeopleList()
    {
        var obj = new RequestDTO() { WebexUrl = _webexUrl };
        // Plain string concatenation, so a trailing slash on baseUrl produces a double slash
        // before api.
        var url = _baseUrl + "/api/GetPeopleList";

        return _httpClient.PostJsonForResultAs<ListOfPeopleDto>(url, obj);
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}
