// Stand-in for the RMM portal (not the real portal): a small HTTP server on 127.0.0.1 that answers
// exactly the agent API ValbeNia.Comms.CloudClient uses, for local runs and tests.
//
// Agent API (header X-API-Key must equal "api_key" of the data file, else 401 "Invalid API key"):
//   POST /api/agent/register        -> success, site_id and client_id from the data file
//   POST /api/agent/heartbeat       -> success, server time and the pending commands (each given once):
//                                      those of the data file, e.g. {"CommandId":"c1","CommandType":
//                                      "open_terminal","Parameters":{"session_id":"demo","ip_address":
//                                      "127.0.0.1","port":22,"protocol":"ssh","username":..,"password":..}},
//                                      and the terminals opened by the portal user (below)
//   GET  /api/agent/config          -> devices, settings (site_credentials...), scan_interval,
//                                      config_version, backup_passphrase from the data file
//   POST /api/agent/metrics | alerts | discovery | monitoring | switch-ports | config-backup
//                                   -> the body is written to the uploads folder as
//                                      <time>-<number>-<kind>.json
//   POST /api/agent/terminal/{id}   {"output","closed"} -> {"input","closed"}: the agent's polling step
//
// For the portal user (no key), a terminal to a device through the agent:
//   POST /stub/terminal/open  {"ip_address","port","protocol":"ssh"|"telnet","username","password"}
//        -> the session id (plain text); the agent gets an "open_terminal" command at its next heartbeat
//   POST /stub/terminal/{id}/input   raw text to type, e.g. "echo hi\n"
//   GET  /stub/terminal/{id}/output  everything the device sent so far, plus "[session closed]" once
//                                    either side ended it
//   POST /stub/terminal/{id}/close   ends the session
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalStandIn;

/// <summary>
/// The stand-in portal; the data is the parsed data file (api_key, site_id, client_id,
/// config_version, scan_interval, backup_passphrase, devices, settings, pending_commands).
/// </summary>
public class PortalServer : IDisposable
{
    private static readonly string[] UploadKinds = { "metrics", "alerts", "discovery", "monitoring", "switch-ports", "config-backup" };

    private readonly HttpListener _listener = new();
    private readonly JObject _data;
    private readonly string _uploadsDir;
    private readonly object _lock = new();
    private readonly List<JToken> _pendingCommands;
    private readonly Dictionary<string, TerminalState> _terminals = new();
    private int _counter;

    /// <summary>Heartbeats received so far, for whoever watches the stand-in.</summary>
    public int HeartbeatCount { get; private set; }

    public PortalServer(int port, JObject data, string uploadsDir)
    {
        _data = data;
        _uploadsDir = uploadsDir;
        _pendingCommands = (_data["pending_commands"] as JArray)?.ToList() ?? new List<JToken>();
        foreach (var command in _pendingCommands)
            if ((string?)command["CommandType"] == "open_terminal" && command["Parameters"]?["session_id"] is JValue id)
                _terminals[(string)id!] = new TerminalState();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        Directory.CreateDirectory(_uploadsDir);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();

        int status;
        string reply;
        try
        {
            lock (_lock)
                (status, reply) = Route(request.HttpMethod, path, request.Headers["X-API-Key"], body);
        }
        catch (Exception ex)
        {
            (status, reply) = (500, Result(false, ex.Message));
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {path} -> {status}");

        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = reply.StartsWith("{") ? "application/json" : "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    private (int Status, string Reply) Route(string method, string path, string? apiKey, string body)
    {
        var parts = path.Split('/');
        if (path.StartsWith("/stub/terminal"))
            return UserTerminal(method, parts, body);
        if (!path.StartsWith("/api/agent/"))
            return (404, Result(false, "Unknown path"));
        if (apiKey != (string?)_data["api_key"])
            return (401, Result(false, "Invalid API key"));

        var action = parts[3];
        switch (method, action)
        {
            case ("POST", "register"):
                return (200, new JObject
                {
                    ["success"] = true,
                    ["status"] = "registered",
                    ["site_id"] = _data["site_id"],
                    ["client_id"] = _data["client_id"],
                    ["message"] = "Agent registered"
                }.ToString());

            case ("POST", "heartbeat"):
                HeartbeatCount++;
                var commands = new JArray(_pendingCommands);
                _pendingCommands.Clear();
                return (200, new JObject
                {
                    ["success"] = true,
                    ["server_time"] = DateTime.UtcNow,
                    ["config_update_available"] = false,
                    ["pending_commands"] = commands
                }.ToString());

            case ("GET", "config"):
                return (200, new JObject
                {
                    ["success"] = true,
                    ["config_version"] = _data["config_version"],
                    ["scan_interval"] = _data["scan_interval"],
                    ["discovery_enabled"] = true,
                    ["devices"] = _data["devices"],
                    ["settings"] = _data["settings"],
                    ["backup_passphrase"] = _data["backup_passphrase"]
                }.ToString());

            case ("POST", "terminal") when parts.Length == 5 && _terminals.TryGetValue(parts[4], out var terminal):
                var step = JObject.Parse(body);
                terminal.Output.Append((string?)step["output"]);
                terminal.ClosedByAgent |= (bool?)step["closed"] ?? false;
                var input = terminal.Input.ToString();
                terminal.Input.Clear();
                return (200, new JObject { ["input"] = input, ["closed"] = terminal.ClosedByUser }.ToString());

            case ("POST", _) when UploadKinds.Contains(action):
                var file = Path.Combine(_uploadsDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{++_counter:D4}-{action}.json");
                File.WriteAllText(file, body);
                return (200, Result(true, "Stored"));

            default:
                return (404, Result(false, "Unknown path"));
        }
    }

    private (int Status, string Reply) UserTerminal(string method, string[] parts, string body)
    {
        if (method == "POST" && parts.Length == 4 && parts[3] == "open")
        {
            var request = JObject.Parse(body);
            var sessionId = $"term-{++_counter}";
            var parameters = new JObject { ["session_id"] = sessionId };
            foreach (var key in new[] { "ip_address", "port", "protocol", "username", "password" })
                parameters[key] = request[key];
            _pendingCommands.Add(new JObject
            {
                ["CommandId"] = $"cmd-{_counter}",
                ["CommandType"] = "open_terminal",
                ["Parameters"] = parameters,
                ["IssuedAt"] = DateTime.UtcNow
            });
            _terminals[sessionId] = new TerminalState();
            return (200, sessionId);
        }

        if (parts.Length != 5 || !_terminals.TryGetValue(parts[3], out var terminal))
            return (404, "Unknown session");

        switch (method, parts[4])
        {
            case ("POST", "input"):
                terminal.Input.Append(body);
                return (200, "ok");
            case ("GET", "output"):
                return (200, terminal.Output + (terminal.ClosedByAgent || terminal.ClosedByUser ? "\n[session closed]\n" : ""));
            case ("POST", "close"):
                terminal.ClosedByUser = true;
                return (200, "ok");
            default:
                return (404, "Unknown path");
        }
    }

    private static string Result(bool success, string message) =>
        JsonConvert.SerializeObject(new { success, message });

    private class TerminalState
    {
        public StringBuilder Input { get; } = new();
        public StringBuilder Output { get; } = new();
        public bool ClosedByUser { get; set; }
        public bool ClosedByAgent { get; set; }
    }
}
