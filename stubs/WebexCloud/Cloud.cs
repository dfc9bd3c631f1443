// Stand-in for the cloud calling service, for running and testing the plug-in here; not the real
// service. On one port it serves the REST API the plug-in calls, the token endpoint, avatars, the
// call event websocket (/events) and the helper service's people list, for one user ("me") and the
// people, organizations, clients and call history in data.json. Calls, webhooks and tokens live in
// memory; Execute plays the other parties.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace WebexCloud;

public class Cloud : IDisposable
{
    private readonly HttpServer _server;
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<JObject> _calls = new();
    private readonly List<JObject> _webhooks = new();
    private int _lastId;

    public Cloud(int port, string dataFile)
    {
        Data = JObject.Parse(File.ReadAllText(dataFile));
        _server = new HttpServer(IPAddress.Loopback, port);
        _server.AddWebSocketService<EventSocket>("/events");
        _server.OnGet += Serve;
        _server.OnPost += Serve;
        _server.OnDelete += Serve;
        _server.Start();
    }

    /// <summary>What data.json holds, as served now.</summary>
    public JObject Data { get; }

    public int TokensIssued { get; private set; }

    public IReadOnlyList<JObject> Webhooks => _webhooks;

    /// <summary>How many event sockets are open.</summary>
    public int Listeners => _server.WebSocketServices["/events"].Sessions.Count;

    /// <summary>Where the console's messages go.</summary>
    public Action<string> Log { get; set; } = _ => { };

    private JArray People => (JArray)Data["people"];

    private JToken Me => People.First(p => (string)p["id"] == (string)Data["me"]);

    private string[] MyNumbers => Me["phoneNumbers"].Select(n => (string)n["value"]).ToArray();

    /// <summary>
    /// One console line: ring FROM [TO], answer ID, hangup ID (the far end), status EMAIL STATUS, revoke.
    /// </summary>
    public string Execute(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        lock (_calls)
        {
            var call = words.Length > 1 ? _calls.FirstOrDefault(c => (string)c["callId"] == words[1]) : null;
            switch (words.FirstOrDefault())
            {
                case "ring" when words.Length > 1:
                    return "ringing: " + Ring(words[1], words.Length > 2 ? words[2] : MyNumbers.Last());
                case "answer" when call != null:
                    Change(call, "connected");
                    return $"{call["callId"]} answered";
                case "hangup" when call != null:
                    End(call);
                    return $"{call["callId"]} hung up";
                case "status" when words.Length > 2 && FindPerson(words[1]) is { } person:
                    person["status"] = words[2];
                    return $"{words[1]} is {words[2]}";
                case "revoke":
                    _tokens.Clear();
                    return "all tokens revoked";
                default:
                    return "commands: ring FROM [TO], answer ID, hangup ID, status EMAIL STATUS, revoke";
            }
        }
    }

    /// <summary>Sends the text to every open event socket.</summary>
    public void Broadcast(string text) => _server.WebSocketServices["/events"].Sessions.Broadcast(text);

    public void Dispose() => _server.Stop();

    private void Serve(object sender, HttpRequestEventArgs e)
    {
        var request = e.Request;
        (int Status, object Body) result;
        try
        {
            var body = new StreamReader(request.InputStream).ReadToEnd();
            lock (_calls)
                result = Route(request.HttpMethod + " " + request.Url.AbsolutePath, request.QueryString, request.Headers["Authorization"], body);
        }
        catch (Exception ex)
        {
            result = Error(400, ex.Message);
        }

        var bytes = result.Body as byte[] ?? Encoding.UTF8.GetBytes(result.Body == null ? "" : JsonConvert.SerializeObject(result.Body));
        e.Response.StatusCode = result.Status;
        e.Response.ContentType = result.Body is byte[] ? "image/png" : "application/json";
        e.Response.ContentLength64 = bytes.Length;
        e.Response.OutputStream.Write(bytes, 0, bytes.Length);
        e.Response.Close();
    }

    private (int, object) Route(string route, NameValueCollection query, string authorization, string body)
    {
        var id = route.Substring(route.LastIndexOf('/') + 1);
        if (route.StartsWith("GET /avatars/"))
            return Data["avatars"][id] is { } avatar ? (200, Convert.FromBase64String((string)avatar)) : Error(404, "No such avatar.");
        if (route == "POST /v1/access_token")
            return IssueToken(HttpUtility.ParseQueryString(body));
        if (route == "POST /api/GetPeopleList")
            return (200, Items(People));
        if (!_tokens.TryGetValue(authorization?.Replace("Bearer ", "") ?? "", out var scopes))
            return Error(401, "The request requires a valid access token set in the Authorization request header.");

        var input = body.Length > 0 ? JObject.Parse(body) : new JObject();
        switch (route)
        {
            case "GET /v1/people/me":
                return (200, Me);
            case "GET /v1/people":
                return (200, Items(People.Where(p => Matches(p, query["email"], query["displayName"])).Take(int.TryParse(query["max"], out var max) ? max : 100)));
            case "GET /v1/organizations":
                return (200, Items(Data["organizations"]));
            case "GET /v1/telephony/calls":
                return (200, Items(_calls.Where(IsMine).Select(Published)));
            case "GET /v1/telephony/calls/history":
                return scopes.Split(' ').Contains("spark:calls_read") ? (200, Items(Data["history"])) : Error(403, "This token is not allowed to read the call history.");
            case "POST /v1/telephony/calls/dial":
                var dialed = Add("originator", (string)input["destination"], MyNumbers.Last());
                return (200, new JObject { ["callId"] = dialed["callId"], ["callSessionId"] = dialed["callSessionId"] });
            case "POST /v1/telephony/calls/pickup":
                var ringing = _calls.FirstOrDefault(c => (string)c["ringsAt"] == (string)input["target"] && (string)c["state"] == "alerting");
                if (ringing == null)
                    return Error(404, "No call is ringing at " + input["target"] + ".");
                ringing["ringsAt"] = MyNumbers.Last();
                Change(ringing, "connected", "created");
                return (204, null);
            case "POST /v1/telephony/calls/transfer":
                var calls = new[] { MyCall(input["callId1"]), MyCall(input["callId2"]) };
                if (calls.Contains(null))
                    return Error(404, "Call not found.");
                Log($"{calls[0]["remoteParty"]["number"]} and {calls[1]["remoteParty"]["number"]} now talk to each other");
                calls.ToList().ForEach(End);
                return (204, null);
            case "GET /v1/webhooks":
                return (200, Items(_webhooks));
            case "POST /v1/webhooks":
                // The stub stores any body as the webhook, with no check of the name, targetUrl,
                // resource and event that the real service requires when a webhook is created.
                input["id"] = "w" + ++_lastId;
                _webhooks.Add(input);
                return (200, input);
        }

        if (route.StartsWith("GET /v1/people/"))
            return People.FirstOrDefault(p => (string)p["id"] == id) is { } person ? (200, person) : Error(404, "Person not found.");
        if (route.StartsWith("DELETE /v1/webhooks/"))
            return _webhooks.RemoveAll(w => (string)w["id"] == id) > 0 ? (204, null) : Error(404, "Webhook not found.");
        if (!route.StartsWith("POST /v1/telephony/calls/"))
            return Error(404, "No such resource.");
        var call = MyCall(input["callId"]);
        if (call == null)
            return Error(404, "Call not found.");

        switch (id)
        {
            case "answer":
            case "resume":
                Change(call, "connected");
                break;
            case "hold":
                Change(call, "held");
                break;
            case "hangup":
                End(call);
                break;
            case "divert":
                Log($"{call["callId"]} diverted to {input["destination"]}");
                End(call);
                break;
            case "transmitDtmf":
                Log($"{call["callId"]} sent digits {input["dtmf"]}");
                break;
            default:
                return Error(404, "No such resource.");
        }

        return (204, null);
    }

    private (int, object) IssueToken(NameValueCollection form)
    {
        var client = Data["clients"].FirstOrDefault(c => (string)c["id"] == form["client_id"] && (string)c["secret"] == form["client_secret"]);
        if (client == null)
            return (401, new JObject { ["error"] = "invalid_client", ["message"] = "Unknown client." });

        var allowed = ((string)client["scopes"]).Split(' ');
        // The stub ignores grant_type and any code, and its tokens stay valid until revoke
        // whatever expires_in says; the real token endpoint requires a grant type and its tokens
        // expire.
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = string.Join(" ", (form["scope"] ?? "").Split(' ').Where(allowed.Contains));
        TokensIssued++;
        return (200, new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 1209600 });
    }

    private string Ring(string from, string to)
    {
        var call = Add("terminator", from, to);
        return $"{call["callId"]} from {from} at {to}";
    }

    private JObject Add(string personality, string remoteNumber, string ringsAt)
    {
        var call = new JObject
        {
            ["callId"] = "c" + ++_lastId,
            ["callSessionId"] = "s" + _lastId,
            ["personality"] = personality,
            ["remoteParty"] = new JObject { ["number"] = remoteNumber, ["privacyEnabled"] = false },
            ["created"] = DateTimeOffset.UtcNow,
            ["ringsAt"] = ringsAt,
        };
        _calls.Add(call);
        Change(call, "alerting", "created");
        return call;
    }

    private void Change(JObject call, string state, string eventName = "updated")
    {
        call["state"] = state;
        if (state == "connected" && call["answered"] == null)
            call["answered"] = DateTimeOffset.UtcNow;
        Log($"{call["callId"]} {state}");
        Send(call, eventName);
    }

    /// <summary>A call of mine that ends joins the history: placed, received or missed.</summary>
    private void End(JObject call)
    {
        call["disconnected"] = DateTimeOffset.UtcNow;
        Change(call, "disconnected");
        _calls.Remove(call);
        Send(call, "deleted");
        if (!IsMine(call))
            return;

        var number = (string)call["remoteParty"]["number"];
        ((JArray)Data["history"]).Insert(0, new JObject
        {
            ["type"] = (string)call["personality"] == "originator" ? "placed" : call["answered"] != null ? "received" : "missed",
            ["name"] = People.FirstOrDefault(p => p["phoneNumbers"].Any(n => (string)n["value"] == number))?["displayName"] ?? "Unavailable",
            ["number"] = number,
            ["privacyEnabled"] = false,
            ["time"] = call["created"],
        });
    }

    /// <summary>Events for my calls go out while a telephony webhook exists, one for each.</summary>
    private void Send(JObject call, string eventName)
    {
        if (!IsMine(call))
            return;

        var data = Published(call);
        data["eventType"] = call["state"];
        data["eventTimestamp"] = DateTimeOffset.UtcNow;
        // The real service POSTs each event to the webhook's targetUrl; the stub never contacts
        // targetUrl and instead broadcasts the event to every open /events socket, once per
        // telephony_calls webhook.
        foreach (var webhook in _webhooks.Where(w => (string)w["resource"] == "telephony_calls"))
        {
            Broadcast(new JObject
            {
                ["id"] = webhook["id"],
                ["name"] = webhook["name"],
                ["targetUrl"] = webhook["targetUrl"],
                ["resource"] = "telephony_calls",
                ["event"] = eventName,
                ["orgId"] = Data["organizations"].First()["id"],
                ["created"] = DateTimeOffset.UtcNow,
                ["data"] = data,
            }.ToString(Formatting.None));
        }
    }

    private bool IsMine(JObject call) => MyNumbers.Contains((string)call["ringsAt"]);

    private JObject MyCall(JToken id) => _calls.FirstOrDefault(c => (string)c["callId"] == (string)id && IsMine(c));

    /// <summary>The call as the service shows it, without where it rings.</summary>
    private static JObject Published(JObject call)
    {
        var copy = (JObject)call.DeepClone();
        copy.Remove("ringsAt");
        return copy;
    }

    private JToken FindPerson(string email) => People.FirstOrDefault(p => Matches(p, email, null));

    private static bool Matches(JToken person, string email, string displayName) =>
        (email == null || person["emails"].Any(m => string.Equals((string)m, email, StringComparison.OrdinalIgnoreCase)))
        && (displayName == null || ((string)person["displayName"]).StartsWith(displayName, StringComparison.OrdinalIgnoreCase));

    private static JObject Items(IEnumerable<JToken> items) => new() { ["items"] = new JArray(items.ToArray()) };

    private static (int, object) Error(int status, string message) => (status, new JObject { ["message"] = message, ["trackingId"] = "STANDIN_" + Guid.NewGuid().ToString("N") });

    private class EventSocket : WebSocketBehavior
    {
    }
}
