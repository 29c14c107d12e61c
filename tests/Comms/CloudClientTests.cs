using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using ValbeNia.Monitors;

namespace ValbeNia.Tests;

/// <summary>
/// CloudClient against the portal stand-in on 127.0.0.1:5181.
/// </summary>
public class CloudClientTests : IDisposable
{
    private readonly PortalFixture _portal = new(5181);

    public void Dispose() => _portal.Dispose();

    [Fact]
    public async Task Register_GivesThePortalsSiteAndClientId()
    {
        var result = await _portal.Client().RegisterAsync();

        Assert.True(result.Success);
        Assert.Equal(42, result.SiteId);
        Assert.Equal(7, result.ClientId);
    }

    [Fact]
    public async Task Heartbeat_Succeeds_AndAWrongKeyFailsWithThePortalsMessage()
    {
        var client = _portal.Client();
        var wrongKey = _portal.Client("wrong-key");

        Assert.True((await client.SendHeartbeatAsync()).Success);
        Assert.True(client.IsConnected);

        Assert.False((await wrongKey.SendHeartbeatAsync()).Success);
        Assert.False(wrongKey.IsConnected);
        var registration = await wrongKey.RegisterAsync();
        Assert.False(registration.Success);
        Assert.Equal("Invalid API key", registration.Message);
    }

    [Fact]
    public async Task UnreachablePortal_GivesAFailedResultWithItsMessage()
    {
        var client = _portal.Client(port: 5189, retries: 2);

        var registration = await client.RegisterAsync();

        Assert.False(registration.Success);
        Assert.NotEmpty(registration.Message);
        Assert.False((await client.FetchConfigurationAsync()).Success);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task FetchConfiguration_BringsDevicesCredentialsAndSettings()
    {
        var config = await _portal.Client().FetchConfigurationAsync();

        Assert.True(config.Success);
        Assert.Equal(120, config.ScanInterval);
        Assert.Equal("portal-passphrase", config.BackupPassphrase);
        var device = Assert.Single(config.Devices!);
        Assert.Equal(DeviceType.Switch, device.DeviceType);
        Assert.Equal("privuser", device.Credentials!.Snmp!.User);
        // Read the way the SNMP test on the Monitoring tab reads the vault.
        var vault = JsonConvert.DeserializeObject<List<SiteCredential>>(JsonConvert.SerializeObject(config.Settings!["site_credentials"]));
        Assert.Equal("privpass123", Assert.Single(vault!).Credentials!["priv_key"].ToString());
    }

    [Fact]
    public async Task Uploads_LandInThePortalsFolder()
    {
        var client = _portal.Client();

        Assert.True(await client.SendDiscoveryAsync(new DiscoveryBatch { AgentId = "agent-1", Devices = { new DiscoveredDevice { IpAddress = "127.0.0.3" } } }));
        Assert.True(await client.SendMonitoringReportAsync(new MonitoringReport { TotalDevices = 3 }));
        Assert.True(await client.SendSwitchPortDataAsync(new SwitchPortBatch { Switches = { new SwitchPortSnapshot { IpAddress = "127.0.0.4" } } }));
        Assert.True(await client.UploadConfigBackupAsync(Encoding.UTF8.GetBytes("sealed"), new Dictionary<string, string> { ["ip_address"] = "127.0.0.5" }));

        JObject Upload(string kind) => JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(_portal.Uploads, $"*-{kind}.json"))));
        Assert.Equal("127.0.0.3", (string?)Upload("discovery")["devices"]![0]!["ip_address"]);
        Assert.Equal(3, (int)Upload("monitoring")["total_devices"]!);
        Assert.Equal("127.0.0.4", (string?)Upload("switch-ports")["switches"]![0]!["ip_address"]);
        var backup = Upload("config-backup");
        Assert.Equal("127.0.0.5", (string?)backup["metadata"]!["ip_address"]);
        Assert.Equal("sealed", Encoding.UTF8.GetString(Convert.FromBase64String((string)backup["data"]!)));
    }
}
