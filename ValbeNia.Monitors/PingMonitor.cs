/*
 * Checks whether a device answers a single ICMP echo, waiting up to 5000 ms per call, and uses the
 * answer in two ways. CollectMetricsAsync turns the reply into a ping_success flag and, when the
 * echo succeeds, adds a latency metric. CheckHealthAsync maps the same kind of reply onto a
 * status. Devices pass CanMonitor only when monitoring and ping are both switched on and an IP
 * address is set. Both methods send to that address as given.
 */
using System.Net.NetworkInformation;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

public class PingMonitor : IDeviceMonitor
{
    private readonly MonitoringSettings _settings;
    private readonly ILogger _logger;

    public string MonitorType => "ping";
    public string DisplayName => "ICMP Ping Monitor";
    public bool IsEnabled => true;

    public PingMonitor(MonitoringSettings settings, ILogger? logger = null)
    {
        _settings = settings;
        _logger = logger ?? Log.Logger;
    }

    public bool CanMonitor(Device device)
    {
        return device.MonitoringEnabled && device.PingEnabled && !string.IsNullOrEmpty(device.IpAddress);
    }

    public async Task<IEnumerable<Metric>> CollectMetricsAsync(Device device, CancellationToken cancellationToken = default)
    {
        var metrics = new List<Metric>();

        try
        {
            using var ping = new Ping();
            // The timeout is in milliseconds. A timed-out echo comes back as a reply with a
            // non-success status rather than an exception, so here it yields ping_success 0.
            var reply = await ping.SendPingAsync(device.IpAddress!, 5000);

            metrics.Add(new Metric
            {
                DeviceId = device.Id,
                MetricType = "ping",
                MetricName = "ping_success",
                Value = reply.Status == IPStatus.Success ? 1 : 0,
                Unit = "bool",
                Timestamp = DateTime.UtcNow
            });

            // Latency is added only for a successful echo, so a failed echo produces exactly one
            // metric.
            if (reply.Status == IPStatus.Success)
            {
                metrics.Add(new Metric
                {
                    DeviceId = device.Id,
                    MetricType = "ping_latency",
                    MetricName = "ping_latency",
                    Value = reply.RoundtripTime,
                    Unit = "ms",
                    Timestamp = DateTime.UtcNow
                });
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and a ping_success of 0 is still recorded, so callers get at
            // least one metric even when the ping cannot be sent.
            _logger.Warning("Ping failed for device {DeviceId} ({IP}): {Error}", device.Id, device.IpAddress, ex.Message);
            metrics.Add(new Metric
            {
                DeviceId = device.Id,
                MetricType = "ping",
                MetricName = "ping_success",
                Value = 0,
                Unit = "bool",
                Timestamp = DateTime.UtcNow
            });
        }

        return metrics;
    }

    public async Task<DeviceStatus> CheckHealthAsync(Device device, CancellationToken cancellationToken = default)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(device.IpAddress!, 5000);
            if (reply.Status == IPStatus.Success)
            {
                // A successful echo slower than 200 ms counts as Degraded. For example, 250 ms
                // gives Degraded, while exactly 200 ms still gives Online.
                if (reply.RoundtripTime > 200)
                    return DeviceStatus.Degraded;
                return DeviceStatus.Online;
            }
            return DeviceStatus.Offline;
        }
        catch
        {
            // Any exception while pinging is reported as Offline rather than passed to the caller.
            return DeviceStatus.Offline;
        }
    }
}
