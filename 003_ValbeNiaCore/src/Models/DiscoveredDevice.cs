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
    public DeviceType DeviceTypeHint { get; set; } = DeviceType.Unknown;

    /// <summary>Open ports discovered</summary>
    [JsonProperty("open_ports")]
    public List<int>? OpenPorts { get; set; }

    /// <summary>System description from SNMP</summary>
    [JsonProperty("sys_descr")]
    public string? SysDescr { get; set; }

    /// <summary>sysObjectID from SNMP</summary>
    [JsonProperty("sys_object_id")]
    public string? SysObjectId { get; set; }

    /// <summary>System name from SNMP</summary>
    [JsonProperty("sys_name")]
    public string? SysName { get; set; }

    /// <summary>Raw response data from discovery</summary>
    [JsonProperty("raw_data")]
    public string? RawData { get; set; }

    /// <summary>Discovery method that found this device</summary>
    [JsonIgnore]
    public DiscoveryMethod DiscoveryMethods { get; set; }

    /// <summary>Timestamp of discovery</summary>
    [JsonProperty("discovered_at")]
    public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Returns true if this discovery has SNMP information
    /// </summary>
    public bool HasSnmpInfo => !string.IsNullOrEmpty(SysDescr) || !string.IsNullOrEmpty(SysObjectId);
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
    Manual = 99
}
