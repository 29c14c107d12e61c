using Newtonsoft.Json;

namespace ValbeNia.Core.Models;

/// <summary>
/// Device discovered during network scanning
/// </summary>
public class DiscoveredDevice
{
    /// <summary>IP address</summary>
    [JsonProperty("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>MAC address</summary>
    [JsonProperty("mac_address")]
    public string? MacAddress { get; set; }

    /// <summary>Hostname from DNS or NetBIOS</summary>
    [JsonProperty("hostname")]
    public string? Hostname { get; set; }

    /// <summary>Vendor derived from MAC OUI</summary>
    [JsonProperty("vendor")]
    public string? Vendor { get; set; }

    /// <summary>Device type hint from discovery method</summary>
    [JsonProperty("device_type_hint")]
    public DeviceType DeviceType { get; set; } = DeviceType.Unknown;

    /// <summary>Whether the device answered a ping</summary>
    [JsonProperty("responds_to_ping")]
    public bool RespondsToPing { get; set; }

    /// <summary>Ping round-trip time in milliseconds</summary>
    [JsonProperty("ping_latency_ms")]
    public long? PingLatencyMs { get; set; }

    /// <summary>Whether the device answered SNMP</summary>
    [JsonProperty("responds_to_snmp")]
    public bool RespondsToSnmp { get; set; }

    /// <summary>Open ports discovered</summary>
    [JsonProperty("open_ports")]
    public List<int>? OpenPorts { get; set; }

    /// <summary>System description from SNMP</summary>
    [JsonProperty("sys_descr")]
    public string? SnmpSysDescr { get; set; }

    /// <summary>sysObjectID from SNMP</summary>
    [JsonProperty("sys_object_id")]
    public string? SnmpSysObjectId { get; set; }

    /// <summary>System name from SNMP</summary>
    [JsonProperty("sys_name")]
    public string? SnmpSysName { get; set; }

    /// <summary>Raw response data from discovery</summary>
    [JsonProperty("raw_data")]
    public string? RawData { get; set; }

    /// <summary>Discovery method that found this device</summary>
    [JsonIgnore]
    public DiscoveryMethod DiscoveryMethod { get; set; }

    /// <summary>Timestamp of discovery</summary>
    [JsonProperty("discovered_at")]
    public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Returns true if this discovery has SNMP information
    /// </summary>
    public bool HasSnmpInfo => !string.IsNullOrEmpty(SnmpSysDescr) || !string.IsNullOrEmpty(SnmpSysObjectId);
}

/// <summary>
/// Discovery methods
/// </summary>
public enum DiscoveryMethod
{
    ArpScan = 1,
    PingSweep = 2,
    SnmpDiscovery = 3,
    DnsLookup = 4,
    PortScan = 5,
    NetBios = 6,
    Wmi = 7,
    Combined = 8,
    Manual = 99
}

/// <summary>
/// Discovered devices uploaded to the portal in one request
/// </summary>
public class DiscoveryBatch
{
    [JsonProperty("agent_id")]
    public string AgentId { get; set; } = string.Empty;

    [JsonProperty("site_id")]
    public int SiteId { get; set; }

    [JsonProperty("subnet")]
    public string? Subnet { get; set; }

    [JsonProperty("discovered_at")]
    public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;

    [JsonProperty("devices")]
    public List<DiscoveredDevice> Devices { get; set; } = new();
}
