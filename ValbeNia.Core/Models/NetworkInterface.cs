using Newtonsoft.Json;
using System.Linq;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents a network interface on a monitored device
/// </summary>
public class NetworkInterface
{
    /// <summary>Unique interface ID from cloud</summary>
    [JsonProperty("id")]
    public int? Id { get; set; }

    /// <summary>Device ID this interface belongs to</summary>
    [JsonProperty("device_id")]
    public int DeviceId { get; set; }

    /// <summary>SNMP interface index</summary>
    [JsonProperty("interface_index")]
    public int InterfaceIndex { get; set; }

    /// <summary>Interface name (e.g., Gi0/1, eth0)</summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>Interface description</summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>IP address assigned to interface</summary>
    [JsonProperty("ip_address")]
    public string? IpAddress { get; set; }

    /// <summary>MAC address</summary>
    [JsonProperty("mac_address")]
    public string? MacAddress { get; set; }

    /// <summary>Interface speed in bits per second</summary>
    [JsonProperty("speed_bps")]
    public long? SpeedBps { get; set; }

    /// <summary>Whether interface is currently up</summary>
    [JsonProperty("is_up")]
    public bool IsUp { get; set; }

    /// <summary>Whether interface is a VLAN</summary>
    [JsonProperty("is_vlan")]
    public bool IsVlan { get; set; }

    /// <summary>VLAN ID if applicable</summary>
    [JsonProperty("vlan_id")]
    public int? VlanId { get; set; }

    /// <summary>Whether interface is WAN-facing</summary>
    [JsonProperty("is_wan")]
    public bool IsWan { get; set; }

    /// <summary>Whether interface is being monitored</summary>
    [JsonProperty("is_monitored")]
    public bool IsMonitored { get; set; } = true;

    /// <summary>Last operational status</summary>
    [JsonProperty("status")]
    public string? Status { get; set; }

    /// <summary>Last time status changed</summary>
    [JsonProperty("last_status_change")]
    public DateTime? LastStatusChange { get; set; }

    /// <summary>Interface type (ethernet, vlan, bridge, etc.)</summary>
    [JsonProperty("type")]
    public string? Type { get; set; }

    /// <summary>Full port name if different from interface name</summary>
    [JsonProperty("port_name")]
    public string? PortName { get; set; }

    /// <summary>Port number for switches</summary>
    [JsonProperty("port_number")]
    public int? PortNumber { get; set; }

    /// <summary>LLDP neighbor device name</summary>
    [JsonProperty("lldp_neighbor_name")]
    public string? LldpNeighborName { get; set; }

    /// <summary>LLDP neighbor port</summary>
    [JsonProperty("lldp_neighbor_port")]
    public string? LldpNeighborPort { get; set; }

    /// <summary>LLDP neighbor chassis ID</summary>
    [JsonProperty("lldp_neighbor_chassis_id")]
    public string? LldpNeighborChassisId { get; set; }

    /// <summary>Duplex mode (full/half)</summary>
    [JsonProperty("duplex")]
    public string? Duplex { get; set; }

    /// <summary>Last poll timestamp</summary>
    [JsonProperty("last_poll")]
    public DateTime? LastPoll { get; set; }

    /// <summary>Last discovered timestamp</summary>
    [JsonProperty("last_discovered")]
    public DateTime? LastDiscovered { get; set; }

    /// <summary>Site ID this interface belongs to</summary>
    [JsonProperty("siteId")]
    public int? SiteId { get; set; }

    /// <summary>Client ID this interface belongs to</summary>
    [JsonProperty("clientId")]
    public int? ClientId { get; set; }

    /// <summary>
    /// Last known inbound bits per second (calculated)
    /// </summary>
    [JsonProperty("currentBps")]
    public double? CurrentBps { get; set; }

    /// <summary>
    /// Last known outbound bits per second (calculated)
    /// </summary>
    [JsonProperty("currentBpsOut")]
    public double? CurrentBpsOut { get; set; }
}

/// <summary>
/// Port administrative status
/// </summary>
public enum PortAdminStatus
{
    Unknown = 0,
    Up = 1,
    Down = 2,
    Testing = 3
}

/// <summary>
/// Port operational status
/// </summary>
public enum PortOperStatus
{
    Unknown = 0,
    Up = 1,
    Down = 2,
    Testing = 3,
    Dormant = 5,
    NotPresent = 6,
    LowerLayerDown = 7
}

/// <summary>
/// Port media type
/// </summary>
public enum PortMediaType
{
    /// <summary>
    /// Copper through Qsfp are numbered implicitly 0–3, so inserting a member before Unknown
    /// renumbers the ones after it.
    /// </summary>
    Copper,
    SfpFiber,
    SfpPlusFiber,
    Qsfp,
    Unknown = 99
}

/// <summary>
/// PoE status for power-capable ports
/// </summary>
public enum PoeStatus
{
    Disabled = 0,
    Searching = 1,
    DeliveringPower = 2,
    Fault = 3,
    Test = 4,
    OtherFault = 5
}

/// <summary>
/// Type of device connected to a port
/// </summary>
public enum ConnectedDeviceType
{
    None = 0,
    Unknown = 1,
    Switch = 2,
    Router = 3,
    AccessPoint = 4,
    Phone = 5,
    Server = 6,
    Workstation = 7,
    Printer = 8,
    Camera = 9,
    Ups = 10,
    Other = 99
}
