using Newtonsoft.Json;
using System.Linq;
using ValbeNia.Core.Interfaces;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents a monitored network device
/// </summary>
public class Device
{
    /// <summary>Unique device ID from cloud</summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>Device display name</summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Primary IP address</summary>
    [JsonProperty("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>Secondary IP address</summary>
    [JsonProperty("ip_address_2")]
    public string? IpAddress2 { get; set; }

    /// <summary>MAC address</summary>
    [JsonProperty("mac_address")]
    public string? MacAddress { get; set; }

    /// <summary>DNS hostname</summary>
    [JsonProperty("dns_name")]
    public string? DnsName { get; set; }

    /// <summary>Device type</summary>
    [JsonProperty("device_type")]
    public DeviceType DeviceType { get; set; } = DeviceType.Unknown;

    /// <summary>Hardware vendor</summary>
    [JsonProperty("vendor")]
    public string? Vendor { get; set; }

    /// <summary>Hardware model</summary>
    [JsonProperty("model")]
    public string? Model { get; set; }

    /// <summary>Serial number</summary>
    [JsonProperty("serial_number")]
    public string? SerialNumber { get; set; }

    /// <summary>Firmware version</summary>
    [JsonProperty("firmware_version")]
    public string? FirmwareVersion { get; set; }

    /// <summary>Operating system</summary>
    [JsonProperty("os_info")]
    public string? OsInfo { get; set; }

    /// <summary>Current status</summary>
    [JsonProperty("status")]
    public DeviceStatus Status { get; set; } = DeviceStatus.Unknown;

    /// <summary>Site ID</summary>
    [JsonProperty("site_id")]
    public int SiteId { get; set; }

    /// <summary>Client ID</summary>
    [JsonProperty("client_id")]
    public int ClientId { get; set; }

    /// <summary>Whether monitoring is enabled</summary>
    [JsonProperty("monitoring_enabled")]
    public bool MonitoringEnabled { get; set; } = true;

    /// <summary>Whether ping monitoring is enabled</summary>
    [JsonProperty("ping_enabled")]
    public bool PingEnabled { get; set; } = true;

    /// <summary>Whether SNMP monitoring is enabled</summary>
    [JsonProperty("snmp_enabled")]
    public bool SnmpEnabled { get; set; }

    /// <summary>SNMP community for v1/v2c</summary>
    [JsonProperty("snmp_community")]
    public string? SnmpCommunity { get; set; }

    /// <summary>Whether WMI monitoring is enabled</summary>
    [JsonProperty("wmi_enabled")]
    public bool WmiEnabled { get; set; }

    /// <summary>SNMP and WMI credentials sent by the portal</summary>
    [JsonProperty("credentials")]
    [JsonConverter(typeof(DeviceCredentialsConverter))]
    public DeviceCredentials? Credentials { get; set; }

    /// <summary>SNMP credential ID</summary>
    [JsonProperty("snmp_credential_id")]
    public int? SnmpCredentialId { get; set; }

    /// <summary>WinRM credential ID</summary>
    [JsonProperty("winrm_credential_id")]
    public int? WinrmCredentialId { get; set; }

    /// <summary>Ping interval in seconds</summary>
    [JsonProperty("ping_interval_seconds")]
    public int PingIntervalSeconds { get; set; } = 30;

    /// <summary>SNMP poll interval in seconds</summary>
    [JsonProperty("snmp_poll_interval_seconds")]
    public int SnmpPollIntervalSeconds { get; set; } = 60;

    /// <summary>Last seen timestamp</summary>
    [JsonProperty("last_seen")]
    public DateTime? LastSeen { get; set; }

    /// <summary>Last discovery timestamp</summary>
    [JsonProperty("last_discovered")]
    public DateTime? LastDiscovered { get; set; }

    /// <summary>Whether device is online (based on last ping)</summary>
    [JsonIgnore]
    public bool IsOnline => Status == DeviceStatus.Online;

    /// <summary>Last measured latency in milliseconds</summary>
    [JsonIgnore]
    public double? LastLatencyMs { get; set; }

    /// <summary>Timestamp of last check</summary>
    [JsonIgnore]
    public DateTime? LastCheckTime { get; set; }

    /// <summary>Consecutive failure count</summary>
    [JsonIgnore]
    public int ConsecutiveFailures { get; set; }

    /// <summary>Whether device is registered with SNMP trap receiver</summary>
    [JsonIgnore]
    public bool IsSnmpTrapSource { get; set; }
}
