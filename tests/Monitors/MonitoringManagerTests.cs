using System.Diagnostics;
using ValbeNia.Core.Models;
using ValbeNia.Monitors;

namespace ValbeNia.Tests;

/// <summary>
/// MonitoringManager on loopback. It keeps its list in the machine-wide monitored_devices.json,
/// so the tests of this collection run one at a time and put the file back as it was.
/// </summary>
[Collection("monitored_devices.json")]
public class MonitoringManagerTests : IDisposable
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValbeNia");
    private static readonly string DataFile = Path.Combine(Dir, "monitored_devices.json");

    private readonly bool _dirExisted = Directory.Exists(Dir);
    private readonly byte[]? _savedFile = File.Exists(DataFile) ? File.ReadAllBytes(DataFile) : null;

    public void Dispose()
    {
        if (_savedFile != null)
            File.WriteAllBytes(DataFile, _savedFile);
        else
            File.Delete(DataFile);
        if (!_dirExisted)
            Directory.Delete(Dir, true);
    }

    private static MonitoringManager NewEmptyManager()
    {
        var manager = new MonitoringManager { StatusReportIntervalSeconds = 1 };
        manager.ClearAllDevices();
        return manager;
    }

    [Fact]
    public async Task DeviceThatNeverAnswersGoesOfflineAtItsThreshold()
    {
        // A blackhole route in the local table makes one loopback address unreachable: the ping is
        // dropped on this machine and nothing is sent anywhere. Needs root, as the CI runs.
        const string ip = "127.77.0.9";
        Route("replace", ip);
        try
        {
            using var manager = NewEmptyManager();
            manager.AddDevice(new MonitoredDevice { IpAddress = ip, FailureThreshold = 2, PingTimeoutMs = 200, PingIntervalSeconds = 1 });
            var changes = new List<DeviceStatusChange>();
            var offline = new TaskCompletionSource<bool>();
            manager.DeviceStatusChanged += (_, change) =>
            {
                changes.Add(change);
                if (change.NewStatus == DeviceStatus.Offline) offline.TrySetResult(true);
            };

            manager.Start();
            var done = await Task.WhenAny(offline.Task, Task.Delay(15000));

            Assert.Same(offline.Task, done);
            // Unknown stays Unknown after the first failure; the second one makes it Offline.
            var change = Assert.Single(changes);
            Assert.Equal(DeviceStatus.Unknown, change.PreviousStatus);
            Assert.Contains("offline after 2 failed pings", change.Message);
            Assert.Equal(0, manager.GetDeviceByIp(ip)!.UptimePercent);
        }
        finally
        {
            Route("del", ip);
        }
    }

    [Fact]
    public void DevicesAddedFromDiscoverySurviveANewManager()
    {
        string id;
        using (var manager = NewEmptyManager())
        {
            manager.DefaultPingIntervalSeconds = 30;
            manager.AddDevicesFromDiscovery(new[]
            {
                new DiscoveredDevice { IpAddress = "127.0.0.1", RespondsToSnmp = true, SnmpSysName = "valbenia-test", DeviceType = DeviceType.Server },
                new DiscoveredDevice { IpAddress = "127.0.0.2", RespondsToPing = true }
            });
            id = manager.GetDeviceByIp("127.0.0.1")!.Id;
            // A later discovery of a monitored device leaves its entry, credentials included.
            manager.GetDevice(id)!.SnmpV3User = "privuser";
            manager.AddDevicesFromDiscovery(new[] { new DiscoveredDevice { IpAddress = "127.0.0.1", RespondsToPing = true } });
        }

        using var reloaded = new MonitoringManager();

        Assert.Equal(2, reloaded.DeviceCount);
        var device = reloaded.GetDevice(id)!;
        Assert.Equal("127.0.0.1", device.IpAddress);
        Assert.True(device.SnmpEnabled);
        Assert.Equal("valbenia-test", device.SnmpSysName);
        Assert.Equal(DeviceType.Server, device.DeviceType);
        Assert.Equal(30, device.PingIntervalSeconds);
        Assert.Equal("privuser", device.SnmpV3User);
        Assert.False(reloaded.GetDeviceByIp("127.0.0.2")!.SnmpEnabled);
    }

    private static void Route(string action, string ip)
    {
        using var process = Process.Start(new ProcessStartInfo("ip", $"route {action} blackhole {ip}/32 table local")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        })!;
        process.WaitForExit();
    }
}
