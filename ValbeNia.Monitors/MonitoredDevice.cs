using ValbeNia.Core.Models;

namespace ValbeNia.Monitors;

/// <summary>
/// A device in the monitoring list. MonitoringManager keeps its ping and SNMP state here and
/// persists the list with System.Text.Json, so every setting below is a plain read/write property.
/// </summary>
public class MonitoredDevice
{
    /// <summary>Local identifier, the key of the monitoring list</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string IpAddress { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string? MacAddress { get; set; }
    public string? Vendor { get; set; }
    public DeviceType DeviceType { get; set; } = DeviceType.Unknown;

    /// <summary>When the device was added to monitoring (UTC)</summary>
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;

    // Ping monitoring
    public bool MonitoringEnabled { get; set; } = true;
    public int PingIntervalSeconds { get; set; } = 60;
    public int PingTimeoutMs { get; set; } = 1000;

    /// <summary>Consecutive failed pings after which the device is Offline</summary>
    public int FailureThreshold { get; set; } = 3;

    public DeviceStatus Status { get; set; } = DeviceStatus.Unknown;
    public DateTime? LastStatusChange { get; set; }

    /// <summary>Time of the last successful ping (UTC)</summary>
    public DateTime? LastSeen { get; set; }

    /// <summary>Time of the last ping, answered or not (UTC)</summary>
    public DateTime? LastPinged { get; set; }

    /// <summary>Round-trip time of the last ping; null when it failed</summary>
    public int? LastPingMs { get; set; }

    public int ConsecutiveFailures { get; set; }
    public long TotalPings { get; set; }
    public long SuccessfulPings { get; set; }

    /// <summary>Share of successful pings in percent (0 before the first ping)</summary>
    public double UptimePercent => TotalPings == 0 ? 0 : SuccessfulPings * 100.0 / TotalPings;

    // SNMP polling
    public bool SnmpEnabled { get; set; }

    /// <summary>"v2c" or "v3"</summary>
    public string SnmpVersion { get; set; } = "v2c";
    public string SnmpCommunity { get; set; } = "public";
    public int SnmpIntervalSeconds { get; set; } = 300;
    public DateTime? LastSnmpPoll { get; set; }
    public string SnmpSysName { get; set; } = string.Empty;
    public string SnmpSysDescr { get; set; } = string.Empty;
    public string SnmpSysUpTime { get; set; } = string.Empty;

    // SNMPv3 credentials
    public string SnmpV3User { get; set; } = string.Empty;
    public string SnmpV3AuthProtocol { get; set; } = string.Empty;
    public string SnmpV3AuthKey { get; set; } = string.Empty;
    public string SnmpV3PrivProtocol { get; set; } = string.Empty;
    public string SnmpV3PrivKey { get; set; } = string.Empty;

    /// <summary>"noAuthNoPriv", "authNoPriv" or "authPriv"</summary>
    public string SnmpV3SecurityLevel { get; set; } = string.Empty;

    /// <summary>
    /// A new monitored device from a discovery result. SNMP polling is on when the device answered
    /// the SNMP probe; the community stays the default "public".
    /// </summary>
    public static MonitoredDevice FromDiscoveredDevice(DiscoveredDevice discovered)
    {
        return new MonitoredDevice
        {
            IpAddress = discovered.IpAddress,
            Hostname = discovered.Hostname ?? string.Empty,
            MacAddress = discovered.MacAddress,
            Vendor = discovered.Vendor,
            DeviceType = discovered.DeviceType,
            SnmpEnabled = discovered.RespondsToSnmp,
            SnmpSysName = discovered.SnmpSysName ?? string.Empty,
            SnmpSysDescr = discovered.SnmpSysDescr ?? string.Empty
        };
    }
}
