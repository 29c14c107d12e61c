/*
 * Reports on the probe process itself rather than on devices. CanMonitor turns down every device,
 * and the per-device methods return fixed values: an empty list and Online. The real work is in
 * CollectProbeMetricsAsync, which samples managed memory and emits a heartbeat, both tagged with
 * device id 0. Whether this monitor is active follows the ProbeHealthMonitoring setting.
 */
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

public class ProbeHealthMonitor : IDeviceMonitor
{
    private readonly MonitoringSettings _settings;
    private readonly ILogger _logger;

    public string MonitorType => "probe_health";
    public string DisplayName => "Probe Health Monitor";
    public bool IsEnabled => _settings.ProbeHealthMonitoring;

    public ProbeHealthMonitor(MonitoringSettings settings, ILogger? logger = null)
    {
        _settings = settings;
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Returning false keeps this monitor out of per-device collection, so the two device methods
    /// below only return fixed values.
    /// </summary>
    public bool CanMonitor(Device device) => false;

    public async Task<IEnumerable<Metric>> CollectMetricsAsync(Device device, CancellationToken cancellationToken = default)
    {
        return await Task.FromResult(new List<Metric>());
    }

    public async Task<DeviceStatus> CheckHealthAsync(Device device, CancellationToken cancellationToken = default)
    {
        return await Task.FromResult(DeviceStatus.Online);
    }

    // Collect self-health metrics for the probe application itself
    public async Task<IEnumerable<Metric>> CollectProbeMetricsAsync(CancellationToken cancellationToken = default)
    {
        var metrics = new List<Metric>();
        try
        {
            // GetTotalMemory(false) reads the managed heap size without forcing a garbage
            // collection. Dividing by 1,048,576 converts bytes to MB, so 52,428,800 bytes becomes
            // 50.
            var memoryUsedMb = GC.GetTotalMemory(false) / (1024.0 * 1024);

            metrics.Add(new Metric
            {
                DeviceId = 0,
                MetricType = "probe_memory",
                MetricName = "probe_memory_used",
                Value = memoryUsedMb,
                Unit = "MB",
                Timestamp = DateTime.UtcNow
            });

            // The heartbeat always carries the value 1, with a fresh timestamp each time this
            // block completes.
            metrics.Add(new Metric
            {
                DeviceId = 0,
                MetricType = "probe_heartbeat",
                MetricName = "probe_heartbeat",
                Value = 1,
                Unit = "bool",
                Timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            // The failure is only logged; any metrics added before it are still returned.
            _logger.Warning("Failed to collect probe metrics: {Error}", ex.Message);
        }

        return await Task.FromResult(metrics);
    }
}
