using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Discovery;

/// <summary>
/// Runs discovery of one subnet for the Discovery tab: the ping sweep, followed by the SNMP probe
/// of every live host when SNMP discovery is enabled in the agent's settings.
/// </summary>
public class DiscoveryManager
{
    private readonly DiscoverySettings _discoverySettings;
    private readonly SnmpSettings _snmpSettings;
    private readonly ILogger _logger;

    public DiscoveryManager(DiscoverySettings discoverySettings, SnmpSettings snmpSettings, ILogger? logger = null)
    {
        _discoverySettings = discoverySettings;
        _snmpSettings = snmpSettings;
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Discover the devices of one subnet in CIDR notation (e.g. "192.168.1.0/24"). An invalid
    /// subnet gives an empty list. Progress is reported in percent: 0 at the start and 100 when
    /// the run completes. A cancelled run throws OperationCanceledException.
    /// </summary>
    public async Task<List<DiscoveredDevice>> DiscoverSubnetAsync(
        string subnet,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(0);
        _logger.Information("Discovery of {Subnet} started (SNMP probe: {Snmp})", subnet, _discoverySettings.SnmpDiscoveryEnabled);

        // SnmpDiscovery runs the ping sweep itself and then probes each live host; hosts without
        // SNMP are returned as well.
        var devices = _discoverySettings.SnmpDiscoveryEnabled
            ? await new SnmpDiscovery(_discoverySettings, _snmpSettings, _logger).DiscoverAsync(subnet, cancellationToken)
            : await new PingDiscovery(_discoverySettings, _logger).DiscoverAsync(subnet, cancellationToken);

        // The ping sweep returns what it found so far when cancelled; the run still counts as cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        var result = devices.OrderBy(d => new Version(d.IpAddress)).ToList();
        progress?.Report(100);
        _logger.Information("Discovery of {Subnet} complete: {Count} devices", subnet, result.Count);
        return result;
    }
}
