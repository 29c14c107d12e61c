using Newtonsoft.Json;
using ValbeNia.Core.Models;

namespace ValbeNia.Monitors;

/// <summary>
/// Status of all monitored devices at one moment, with the status changes since the previous
/// report. MonitoringManager raises it through ReportReady for the upload to the portal.
/// </summary>
public class MonitoringReport
{
    [JsonProperty("report_time")]
    public DateTime ReportTime { get; set; } = DateTime.UtcNow;

    [JsonProperty("total_devices")]
    public int TotalDevices { get; set; }

    [JsonProperty("devices_up")]
    public int DevicesUp { get; set; }

    [JsonProperty("devices_down")]
    public int DevicesDown { get; set; }

    [JsonProperty("devices_warning")]
    public int DevicesWarning { get; set; }

    [JsonProperty("devices_unknown")]
    public int DevicesUnknown { get; set; }

    [JsonProperty("devices")]
    public List<DeviceStatusSummary> Devices { get; set; } = new();

    [JsonProperty("status_changes")]
    public List<DeviceStatusChange> StatusChanges { get; set; } = new();
}

/// <summary>
/// One device's line in a monitoring report.
/// </summary>
public class DeviceStatusSummary
{
    [JsonProperty("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonProperty("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonProperty("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonProperty("status")]
    public DeviceStatus Status { get; set; }

    [JsonProperty("last_seen")]
    public DateTime? LastSeen { get; set; }

    [JsonProperty("last_ping_ms")]
    public int? LastPingMs { get; set; }

    [JsonProperty("uptime_percent")]
    public double UptimePercent { get; set; }

    [JsonProperty("snmp_sys_name")]
    public string SnmpSysName { get; set; } = string.Empty;

    [JsonProperty("snmp_sys_uptime")]
    public string SnmpSysUpTime { get; set; } = string.Empty;

    [JsonProperty("snmp_version")]
    public string SnmpVersion { get; set; } = string.Empty;

    /// <summary>SNMP values by name (sysDescr, sysUpTime, sysName)</summary>
    [JsonProperty("snmp_data")]
    public Dictionary<string, string> SnmpData { get; set; } = new();
}

/// <summary>
/// A change of a device's status, raised through DeviceStatusChanged and collected into the next
/// report.
/// </summary>
public class DeviceStatusChange
{
    [JsonProperty("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonProperty("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonProperty("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonProperty("previous_status")]
    public DeviceStatus PreviousStatus { get; set; }

    [JsonProperty("new_status")]
    public DeviceStatus NewStatus { get; set; }

    [JsonProperty("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [JsonProperty("last_ping_ms")]
    public int? LastPingMs { get; set; }

    /// <summary>Text for the activity log</summary>
    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;
}
