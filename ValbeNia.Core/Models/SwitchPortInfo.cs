/*
 * Data classes for sending switch port state and neighbor links to the portal as snake_case JSON
 * through Newtonsoft.Json. A SwitchPortBatch wraps one site and agent, a list of
 * SwitchPortSnapshot entries and a flat list of TopologyLink entries. Each snapshot covers one
 * switch and holds its SwitchPortInfo ports and LldpNeighbor records. Members marked with
 * StringEnumConverter travel as enum names rather than numbers. The classes compute nothing:
 * counts, deltas and links hold whatever the code filling them stores.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValbeNia.Core.Models
{
    /// <summary>
    /// Describes one switch at one collection time; its string fields default to empty, so unset
    /// ones serialize as "" rather than null.
    /// </summary>
    public class SwitchPortSnapshot
    {
        [JsonProperty("device_id")]
        public int DeviceId { get; set; }

        [JsonProperty("ip_address")]
        public string IpAddress { get; set; } = string.Empty;

        [JsonProperty("hostname")]
        public string Hostname { get; set; } = string.Empty;

        [JsonProperty("sys_name")]
        public string SysName { get; set; } = string.Empty;

        [JsonProperty("sys_descr")]
        public string SysDescr { get; set; } = string.Empty;

        [JsonProperty("model")]
        public string Model { get; set; } = string.Empty;

        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the UTC construction time, so a snapshot built without setting it is stamped
        /// when it was created, not when it was polled.
        /// </summary>
        [JsonProperty("collected_at")]
        public DateTime CollectedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// TotalPorts, PortsUp and PortsDown are plain fields, not derived from Ports; the code
        /// filling the snapshot must set them, and nothing here checks that they agree with the
        /// list.
        /// </summary>
        [JsonProperty("total_ports")]
        public int TotalPorts { get; set; }

        [JsonProperty("ports_up")]
        public int PortsUp { get; set; }

        [JsonProperty("ports_down")]
        public int PortsDown { get; set; }

        /// <summary>
        /// Ports and LldpNeighbors start empty rather than null, so a switch with none serializes
        /// as [].
        /// </summary>
        [JsonProperty("ports")]
        public List<SwitchPortInfo> Ports { get; set; } = new();

        [JsonProperty("lldp_neighbors")]
        public List<LldpNeighbor> LldpNeighbors { get; set; } = new();
    }

    /// <summary>
    /// IfIndex and PortNumber are separate fields, so a port's index need not equal its number.
    /// </summary>
    public class SwitchPortInfo
    {
        [JsonProperty("if_index")]
        public int IfIndex { get; set; }

        [JsonProperty("port_number")]
        public int PortNumber { get; set; }

        [JsonProperty("port_name")]
        public string PortName { get; set; } = string.Empty;

        [JsonProperty("if_descr")]
        public string IfDescr { get; set; } = string.Empty;

        [JsonProperty("if_alias")]
        public string IfAlias { get; set; } = string.Empty;

        /// <summary>
        /// StringEnumConverter writes the enum member's name, and when reading it accepts either a
        /// name, case-insensitively, or an integer.
        /// </summary>
        [JsonProperty("admin_status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PortAdminStatus AdminStatus { get; set; }

        [JsonProperty("oper_status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PortOperStatus OperStatus { get; set; }

        /// <summary>
        /// Speed is in megabits per second, so a 1 Gb/s port reads 1000.
        /// </summary>
        [JsonProperty("speed_mbps")]
        public long SpeedMbps { get; set; }

        [JsonProperty("duplex")]
        public string Duplex { get; set; } = string.Empty;

        [JsonProperty("media_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PortMediaType MediaType { get; set; }

        [JsonProperty("vlan_id")]
        public int VlanId { get; set; }

        [JsonProperty("vlan_name")]
        public string VlanName { get; set; } = string.Empty;

        [JsonProperty("is_trunk")]
        public bool IsTrunk { get; set; }

        [JsonProperty("poe_enabled")]
        public bool PoeEnabled { get; set; }

        /// <summary>
        /// Uses the same name-based enum conversion; PoeEnabled and PoeStatus are independent
        /// fields, and neither is set from the other.
        /// </summary>
        [JsonProperty("poe_status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PoeStatus PoeStatus { get; set; }

        /// <summary>
        /// Power is in milliwatts, so 15.4 W is 15400 and 30 W is 30000.
        /// </summary>
        [JsonProperty("poe_power_drawn_mw")]
        public int PoePowerDrawnMilliwatts { get; set; }

        [JsonProperty("poe_max_power_mw")]
        public int PoeMaxPowerMilliwatts { get; set; }

        [JsonProperty("poe_power_class")]
        public string PoePowerClass { get; set; } = string.Empty;

        /// <summary>
        /// Octet, error and discard counters are long so large cumulative counts fit; for example,
        /// 3,000,000,000 bytes is more than an int's maximum of 2,147,483,647.
        /// </summary>
        [JsonProperty("in_octets")]
        public long InOctets { get; set; }

        [JsonProperty("out_octets")]
        public long OutOctets { get; set; }

        [JsonProperty("in_errors")]
        public long InErrors { get; set; }

        [JsonProperty("out_errors")]
        public long OutErrors { get; set; }

        [JsonProperty("in_discards")]
        public long InDiscards { get; set; }

        [JsonProperty("out_discards")]
        public long OutDiscards { get; set; }

        /// <summary>
        /// Deltas are stored beside the raw counters; this class does not compute them from
        /// InErrors or OutErrors.
        /// </summary>
        [JsonProperty("in_errors_delta")]
        public long InErrorsDelta { get; set; }

        [JsonProperty("out_errors_delta")]
        public long OutErrorsDelta { get; set; }

        /// <summary>
        /// Serialized by name; the Connected* strings beside it default to empty when nothing is
        /// known about the attached device.
        /// </summary>
        [JsonProperty("connected_device_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectedDeviceType ConnectedDeviceType { get; set; }

        [JsonProperty("connected_device_name")]
        public string ConnectedDeviceName { get; set; } = string.Empty;

        [JsonProperty("connected_device_ip")]
        public string ConnectedDeviceIp { get; set; } = string.Empty;

        [JsonProperty("connected_device_mac")]
        public string ConnectedDeviceMac { get; set; } = string.Empty;

        [JsonProperty("connected_device_vendor")]
        public string ConnectedDeviceVendor { get; set; } = string.Empty;

        [JsonProperty("connected_device_model")]
        public string ConnectedDeviceModel { get; set; } = string.Empty;

        [JsonProperty("connected_device_serial")]
        public string ConnectedDeviceSerial { get; set; } = string.Empty;

        [JsonProperty("connected_device_firmware")]
        public string ConnectedDeviceFirmware { get; set; } = string.Empty;

        [JsonProperty("mac_count")]
        public int MacCount { get; set; }

        /// <summary>
        /// Null when the time of the last change is unknown, and written as JSON null.
        /// </summary>
        [JsonProperty("last_change")]
        public DateTime? LastChange { get; set; }

        /// <summary>
        /// Defaults to true, so a port counts as physical unless the code filling it clears the
        /// flag.
        /// </summary>
        [JsonProperty("is_physical")]
        public bool IsPhysical { get; set; } = true;
    }

    /// <summary>
    /// Describes one LLDP neighbor; LocalPortIndex and LocalPortName name the local port it was
    /// seen on.
    /// </summary>
    public class LldpNeighbor
    {
        [JsonProperty("local_port_index")]
        public int LocalPortIndex { get; set; }

        [JsonProperty("local_port_name")]
        public string LocalPortName { get; set; } = string.Empty;

        [JsonProperty("remote_chassis_id")]
        public string RemoteChassisId { get; set; } = string.Empty;

        [JsonProperty("remote_chassis_id_type")]
        public string RemoteChassisIdType { get; set; } = string.Empty;

        [JsonProperty("remote_port_id")]
        public string RemotePortId { get; set; } = string.Empty;

        [JsonProperty("remote_port_desc")]
        public string RemotePortDesc { get; set; } = string.Empty;

        [JsonProperty("remote_sys_name")]
        public string RemoteSysName { get; set; } = string.Empty;

        [JsonProperty("remote_sys_desc")]
        public string RemoteSysDesc { get; set; } = string.Empty;

        [JsonProperty("remote_mgmt_ip")]
        public string RemoteMgmtIp { get; set; } = string.Empty;

        [JsonProperty("remote_capabilities")]
        public List<string> RemoteCapabilities { get; set; } = new();

        /// <summary>
        /// Records whether RemoteChassisId holds a MAC address, alongside the raw
        /// RemoteChassisIdType text.
        /// </summary>
        [JsonProperty("chassis_id_is_mac")]
        public bool ChassisIdIsMac { get; set; }

        /// <summary>
        /// Explicitly set to Unknown, so an unclassified neighbor serializes as "Unknown" whatever
        /// the enum's first member is.
        /// </summary>
        [JsonProperty("remote_device_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectedDeviceType RemoteDeviceType { get; set; } = ConnectedDeviceType.Unknown;

        /// <summary>
        /// Stays 0 when no MED device class was recorded.
        /// </summary>
        [JsonProperty("remote_med_device_class")]
        public int RemoteMedDeviceClass { get; set; }

        [JsonProperty("remote_manufacturer")]
        public string RemoteManufacturer { get; set; } = string.Empty;

        [JsonProperty("remote_model")]
        public string RemoteModel { get; set; } = string.Empty;

        [JsonProperty("remote_serial")]
        public string RemoteSerial { get; set; } = string.Empty;

        [JsonProperty("remote_firmware")]
        public string RemoteFirmware { get; set; } = string.Empty;

        [JsonProperty("remote_hardware_rev")]
        public string RemoteHardwareRev { get; set; } = string.Empty;
    }

    /// <summary>
    /// Describes one link between two devices, identified by IP address and port name strings
    /// rather than device ids.
    /// </summary>
    public class TopologyLink
    {
        [JsonProperty("source_device_ip")]
        public string SourceDeviceIp { get; set; } = string.Empty;

        [JsonProperty("source_port")]
        public string SourcePort { get; set; } = string.Empty;

        [JsonProperty("target_device_ip")]
        public string TargetDeviceIp { get; set; } = string.Empty;

        [JsonProperty("target_port")]
        public string TargetPort { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "ethernet" when the link type is not set.
        /// </summary>
        [JsonProperty("link_type")]
        public string LinkType { get; set; } = "ethernet";

        [JsonProperty("link_speed_mbps")]
        public long LinkSpeedMbps { get; set; }
    }

    /// <summary>
    /// The top-level upload envelope; its CollectedAt is separate from each snapshot's own
    /// CollectedAt, and both default to their construction time.
    /// </summary>
    public class SwitchPortBatch
    {
        [JsonProperty("site_id")]
        public int SiteId { get; set; }

        [JsonProperty("agent_id")]
        public string AgentId { get; set; } = string.Empty;

        [JsonProperty("collected_at")]
        public DateTime CollectedAt { get; set; } = DateTime.UtcNow;

        [JsonProperty("switches")]
        public List<SwitchPortSnapshot> Switches { get; set; } = new();

        /// <summary>
        /// Links are kept flat at batch level, apart from the per-switch neighbor lists, and the
        /// list starts empty.
        /// </summary>
        [JsonProperty("topology_links")]
        public List<TopologyLink> TopologyLinks { get; set; } = new();
    }
}
