using Newtonsoft.Json.Linq;
using PortalStandIn;
using ValbeNia.Comms;
using ValbeNia.Core.Configuration;

namespace ValbeNia.Tests;

/// <summary>
/// Runs the portal stand-in in-process on the given loopback port with a fresh uploads folder, and
/// makes CloudClients for it.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    /// <summary>
    /// This must equal api_key in Data; clients built with any other key are refused.
    /// </summary>
    public const string ApiKey = "test-key";

    private const string Data = """
        {
          "api_key": "test-key", "site_id": 42, "client_id": 7, "config_version": 3, "scan_interval": 120,
          "backup_passphrase": "portal-passphrase",
          "devices": [ { "id": 5, "name": "core-switch", "ip_address": "127.0.0.2", "device_type": "switch",
                         "credentials": { "snmp": { "version": "v3", "user": "privuser", "auth_key": "authpass123" } } } ],
          "settings": { "site_credentials": [ { "id": 1, "type": "snmp_v3", "name": "Site v3",
                         "credentials": { "user": "privuser", "priv_key": "privpass123" } } ] }
        }
        """;

    public int Port { get; }
    /// <summary>
    /// A unique folder per fixture, deleted in Dispose.
    /// </summary>
    public string Uploads { get; } = Path.Combine(Path.GetTempPath(), "valbenia-portal-" + Guid.NewGuid().ToString("N"));
    public PortalServer Server { get; }

    public PortalFixture(int port)
    {
        Port = port;
        Server = new PortalServer(port, JObject.Parse(Data), Uploads);
        Server.Start();
    }

    /// <summary>
    /// port only redirects the URL, for example to a port with no server. retries becomes
    /// MaxRetryAttempts, and the 5-second timeout keeps failing tests short.
    /// </summary>
    public CloudClient Client(string apiKey = ApiKey, int? port = null, int retries = 1) => new(new AgentConfig
    {
        PortalUrl = $"http://127.0.0.1:{port ?? Port}/",
        ApiKey = apiKey,
        AgentId = "agent-1",
        SiteId = 42,
        Cloud = new CloudSettings { MaxRetryAttempts = retries, RequestTimeoutSeconds = 5 }
    }, Serilog.Core.Logger.None);

    public void Dispose()
    {
        Server.Dispose();
        // The server is disposed first, so nothing writes into the folder while it is removed.
        Directory.Delete(Uploads, true);
    }
}
