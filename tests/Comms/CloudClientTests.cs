using System.Text;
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
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts and disposes its own portal on port
    /// 5181.
    /// </summary>
    private readonly PortalFixture _portal = new(5181);

    public void Dispose() => _portal.Dispose();

    [Fact]
    public async Task WrongKey_FailsWithThePortalsMessage()
    {
        // Same portal, with a key it does not accept.
        var wrongKey = _portal.Client("wrong-key");

        Assert.False((await wrongKey.SendHeartbeatAsync()).Success);
        // A failed heartbeat leaves the client disconnected.
        Assert.False(wrongKey.IsConnected);
        var registration = await wrongKey.RegisterAsync();
        Assert.False(registration.Success);
        Assert.Equal("Invalid API key", registration.Message);
    }

    [Fact]
    public async Task UnreachablePortal_GivesAFailedResultWithItsMessage()
    {
        // Nothing listens on port 5189. With 2 attempts, the retries must still end in a failed
        // result with a message, not an exception.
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
        // Values come from PortalFixture.Data: scan_interval 120, the backup passphrase, and one
        // switch with SNMP v3 user privuser.
        var config = await _portal.Client().FetchConfigurationAsync();

        Assert.True(config.Success);
        Assert.Equal(120, config.ScanInterval);
        Assert.Equal("portal-passphrase", config.BackupPassphrase);
        var device = Assert.Single(config.Devices!);
        // The JSON "switch" maps onto DeviceType.Switch.
        Assert.Equal(DeviceType.Switch, device.DeviceType);
        Assert.Equal("privuser", device.Credentials!.Snmp!.User);
        Assert.True(config.Settings!.ContainsKey("site_credentials"));
    }

    [Fact]
    public async Task Uploads_LandInThePortalsFolder_WithTheEnumsDeclaredNames()
    {
        var client = _portal.Client();
        // An Aruba access point, a Polycom phone and a Hikvision camera, as the switch-port collector classifies them.
        var ports = new[] { "00:0B:86:00:00:01", "00:04:F2:00:00:02", "C0:56:E3:00:00:03" }
            .Select(mac => new SwitchPortInfo { ConnectedDeviceType = MacOuiLookup.Classify(mac)!.Value.deviceType });
        var discovered = new DiscoveredDevice { IpAddress = "127.0.0.3", DeviceType = DeviceType.AccessPoint };

        Assert.True(await client.SendDiscoveryAsync(new DiscoveryBatch { AgentId = "agent-1", Devices = { discovered } }));
        Assert.True(await client.SendMonitoringReportAsync(new MonitoringReport { TotalDevices = 3 }));
        Assert.True(await client.SendSwitchPortDataAsync(new SwitchPortBatch { Switches = { new SwitchPortSnapshot { IpAddress = "127.0.0.4", Ports = ports.ToList() } } }));
        Assert.True(await client.UploadConfigBackupAsync(Encoding.UTF8.GetBytes("sealed"), new Dictionary<string, string> { ["ip_address"] = "127.0.0.5" }));

        // Each upload kind must leave exactly one file in the uploads folder, or Single fails.
        JObject Upload(string kind) => JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(_portal.Uploads, $"*-{kind}.json"))));
        Assert.Equal("127.0.0.3", (string?)Upload("discovery")["devices"]![0]!["ip_address"]);
        // DiscoveredDevice has no string converter: the portal gets AccessPoint's declared number.
        Assert.Equal(7, (int)Upload("discovery")["devices"]![0]!["device_type_hint"]!);
        Assert.Equal(3, (int)Upload("monitoring")["total_devices"]!);
        var switchPorts = Upload("switch-ports")["switches"]![0]!;
        Assert.Equal("127.0.0.4", (string?)switchPorts["ip_address"]);
        // Switch-port device types go out by enum name, unlike the discovery hint's number.
        Assert.Equal(new[] { "AccessPoint", "Phone", "Camera" }, switchPorts["ports"]!.Select(p => (string?)p["connected_device_type"]));
        var backup = Upload("config-backup");
        Assert.Equal("127.0.0.5", (string?)backup["metadata"]!["ip_address"]);
        // The payload bytes arrive unchanged, base64 in "data".
        Assert.Equal("sealed", Encoding.UTF8.GetString(Convert.FromBase64String((string)backup["data"]!)));
    }
}
