/*
 * Data classes that Newtonsoft.Json maps to and from the portal's snake_case JSON through
 * JsonProperty names, plus a plain event-args type for received SNMP traps. Registration,
 * heartbeat and config-update replies each get a result class. Several of these classes expose
 * computed members that fold loosely typed fields into usable values, such as a success check that
 * also accepts a status word, or ids parsed from strings. PortalDeviceConfig nests MonitorConfig
 * entries and DeviceCredentials, which split into SNMP and WMI parts. Nullable members stay null
 * when the JSON omits them.
 */
using Newtonsoft.Json;
using ValbeNia.Core.Models;

namespace ValbeNia.Core.Interfaces
{
    /// <summary>
    /// Has no JsonProperty names, so if it is serialized its members keep their C# names.
    /// </summary>
    public class SnmpTrapEventArgs : EventArgs
    {
        public string SourceIp { get; set; } = string.Empty;
        public int GenericTrap { get; set; }
        public int SpecificTrap { get; set; }
        public string TrapOid { get; set; } = string.Empty;
        public string Enterprise { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the UTC time the object is constructed, so a trap whose time is never set
        /// carries its creation time.
        /// </summary>
        public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Trap values are held as strings keyed by name; the dictionary starts empty rather than
        /// null.
        /// </summary>
        public Dictionary<string, string> Variables { get; set; } = new();
    }

    public class RegistrationResult
    {
        [JsonProperty("success")]
        public bool SuccessFlag { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// True when either the JSON flag is true or status is exactly "registered"; the comparison
        /// is case-sensitive, so "Registered" with success false gives false.
        /// </summary>
        public bool Success => SuccessFlag || Status == "registered";

        /// <summary>
        /// The site id is kept as the raw string, and SiteId parses it on each read.
        /// </summary>
        [JsonProperty("site_id")]
        public string? SiteIdRaw { get; set; }

        /// <summary>
        /// int.TryParse gives 42 for "42" and falls back to 0 for null, empty or "abc", so 0 means
        /// no usable site id.
        /// </summary>
        public int SiteId => int.TryParse(SiteIdRaw, out var id) ? id : 0;

        [JsonProperty("client_id")]
        public string? ClientIdRaw { get; set; }

        public int ClientId => int.TryParse(ClientIdRaw, out var id) ? id : 0;

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        [JsonProperty("error_code")]
        public string? ErrorCode { get; set; }
    }

    public class HeartbeatResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("server_time")]
        public DateTime ServerTime { get; set; }

        [JsonProperty("config_update_available")]
        public bool ConfigUpdateAvailable { get; set; }

        [JsonProperty("agent_update_available")]
        public bool AgentUpdateAvailable { get; set; }

        [JsonProperty("latest_agent_version")]
        public string? LatestAgentVersion { get; set; }

        /// <summary>
        /// Null rather than empty when the reply has no pending_commands, so callers must check
        /// before iterating.
        /// </summary>
        [JsonProperty("pending_commands")]
        public List<PendingCommand>? PendingCommands { get; set; }
    }

    /// <summary>
    /// These members have no JsonProperty names, so Newtonsoft matches them by C# name,
    /// case-insensitively: "commandId" binds but "command_id" does not.
    /// </summary>
    public class PendingCommand
    {
        public string CommandId { get; set; } = string.Empty;

        public string CommandType { get; set; } = string.Empty;

        public Dictionary<string, object>? Parameters { get; set; }

        public DateTime IssuedAt { get; set; }
    }

    public class ConfigUpdateResult
    {
        [JsonProperty("success")]
        public bool SuccessFlag { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// The getter accepts the flag or a status of "ok" in any case, so "OK" yields true. The
        /// setter writes only SuccessFlag, so setting false still reads true while Status is "ok".
        /// </summary>
        public bool Success
        {
            get => SuccessFlag || Status?.ToLowerInvariant() == "ok";
            set => SuccessFlag = value;
        }

        [JsonProperty("config_version")]
        public int ConfigVersion { get; set; }

        /// <summary>
        /// Reads as 0 when the reply omits scan_interval, since a plain int has no absent state.
        /// </summary>
        [JsonProperty("scan_interval")]
        public int ScanInterval { get; set; }

        [JsonProperty("discovery_enabled")]
        public bool DiscoveryEnabled { get; set; }

        [JsonProperty("devices")]
        public List<Models.Device>? Devices { get; set; }

        /// <summary>
        /// Values are typed as object, so nested JSON arrives as whatever Newtonsoft builds for
        /// object targets and must be checked before casting.
        /// </summary>
        [JsonProperty("settings")]
        public Dictionary<string, object>? Settings { get; set; }

        /// <summary>
        /// Null when omitted, which is distinct from an empty passphrase.
        /// </summary>
        [JsonProperty("backup_passphrase")]
        public string? BackupPassphrase { get; set; }
    }

    /// <summary>
    /// Describes one device as the portal sends it, with its monitors and credentials nested
    /// inside.
    /// </summary>
    public class PortalDeviceConfig
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("ip_address")]
        public string IpAddress { get; set; } = string.Empty;

        [JsonProperty("device_type")]
        public string DeviceType { get; set; } = string.Empty;

        [JsonProperty("scan_interval")]
        public int ScanInterval { get; set; }

        [JsonProperty("snmp_enabled")]
        public bool SnmpEnabled { get; set; }

        [JsonProperty("wmi_enabled")]
        public bool WmiEnabled { get; set; }

        [JsonProperty("monitors")]
        public List<MonitorConfig>? Monitors { get; set; }

        [JsonProperty("credentials")]
        public DeviceCredentials? Credentials { get; set; }
    }

    public class MonitorConfig
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("config")]
        public Dictionary<string, object>? Config { get; set; }

        /// <summary>
        /// Thresholds are kept as strings, not numbers, and are null when the portal sends none.
        /// </summary>
        [JsonProperty("warning_threshold")]
        public string? WarningThreshold { get; set; }

        [JsonProperty("critical_threshold")]
        public string? CriticalThreshold { get; set; }

        /// <summary>
        /// "gt" applies only when the key is missing; an explicit JSON null still sets the operator
        /// to null.
        /// </summary>
        [JsonProperty("warning_operator")]
        public string WarningOperator { get; set; } = "gt";

        [JsonProperty("critical_operator")]
        public string CriticalOperator { get; set; } = "gt";

        /// <summary>
        /// Nullable, so a monitor without its own interval can be told apart from one set to 0.
        /// </summary>
        [JsonProperty("scan_interval")]
        public int? ScanInterval { get; set; }
    }

    /// <summary>
    /// Device credentials for SNMP and WMI authentication.
    /// </summary>
    public class DeviceCredentials
    {
        [JsonProperty("snmp")]
        public SnmpCredentials? Snmp { get; set; }

        [JsonProperty("wmi")]
        public WmiCredentials? Wmi { get; set; }
    }

    /// <summary>
    /// SNMP credentials for SNMPv1/v2c and SNMPv3 devices.
    /// </summary>
    public class SnmpCredentials
    {
        /// <summary>
        /// Defaults to "v2c" when the JSON omits version.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "v2c";

        [JsonProperty("community")]
        public string? Community { get; set; }  // Community string for v1/v2c

        // SNMPv3 fields
        [JsonProperty("user")]
        public string? User { get; set; }

        [JsonProperty("auth_protocol")]
        public string? AuthProtocol { get; set; }

        [JsonProperty("auth_key")]
        public string? AuthKey { get; set; }

        [JsonProperty("priv_protocol")]
        public string? PrivProtocol { get; set; }

        [JsonProperty("priv_key")]
        public string? PrivKey { get; set; }
    }

    /// <summary>
    /// WMI authentication credentials for Windows device monitoring.
    /// </summary>
    public class WmiCredentials
    {
        [JsonProperty("username")]
        public string? Username { get; set; }

        [JsonProperty("password")]
        public string? Password { get; set; }

        [JsonProperty("domain")]
        public string? Domain { get; set; }
    }

    /// <summary>
    /// Site credential model.
    /// </summary>
    public class SiteCredential
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("is_default")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Values stay an untyped key/value map rather than SnmpCredentials or WmiCredentials.
        /// </summary>
        [JsonProperty("credentials")]
        public Dictionary<string, object>? Credentials { get; set; }
    }
}
