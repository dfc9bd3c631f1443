/*
 * Opens a websocket authorized with a bearer token. Each received text goes first to the optional
 * raw callback, and then an attempt is made to parse it as a CallEventDto for MessageHandler.
 * Reconnection is disabled, so after the socket drops no more events arrive on this instance.
 */
#nullable disable
using System;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UC.Common.Logging;
using Websocket.Client;
using Device.Webex.Client.DTO;

namespace Device.Webex.Client;

public class WebexWsClient
{
    public const int PendingWaitTimeout = 5000;

    private readonly WebsocketClient _webSocket;

    public WebexWsClient(string accessToken, string url, Action<string> received = null)
    {
        _webSocket = new WebsocketClient(new Uri(url),
            () =>
            {
                var wsClient = new ClientWebSocket();
                
                // The factory runs for each connection attempt, but it always sends the token
                // captured when the client was constructed.
                wsClient.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
                return wsClient;
            }
        );

        _webSocket.IsReconnectionEnabled = false;

        _webSocket.MessageReceived.Subscribe(message =>
        {
            received?.Invoke(message.Text);
            HandleResponse(message.Text);
        });
    }

    private void HandleResponse(string messageText)
    {
        try
        {
            // JObject.Parse throws on anything that is not a JSON object. That exception, and any
            // thrown by MessageHandler, is caught and ignored, so such messages are dropped.
            var obj = JObject.Parse(messageText).ToObject(typeof(CallEventDto));
            if (obj == null)
                return;

            MessageHandler?.Invoke(obj);
        }
        catch (Exception)
        {
        }
    }

    public delegate void OnMessageDelegate(object obj);

    public Uri Url => _webSocket.Url;

    public OnMessageDelegate MessageHandler { get; set; }

    public async Task Connect()
    {
        // StartOrFail throws if the connection cannot be opened, so callers see the failure.
        await _webSocket.StartOrFail();
    }

    public void Dispose()
    {
        _webSocket?.Dispose();
    }

    public Task Disconnect()
    {
        return Task.CompletedTask;
    }
}
