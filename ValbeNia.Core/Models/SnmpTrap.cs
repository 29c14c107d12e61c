using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace ValbeNia.Core.Models;

/// <summary>
/// Represents an SNMP trap or notification
/// </summary>
public class SnmpTrap
{
    /// <summary>Unique trap ID</summary>
    [JsonProperty("id")]
    public int? Id { get; set; }

    /// <summary>Source device ID</summary>
    [JsonProperty("source_device_id")]
    public int? SourceDeviceId { get; set; }

    /// <summary>Source IP address</summary>
    [JsonProperty("source_ip")]
    public string SourceIp { get; set; } = string.Empty;

    /// <summary>SNMP version</summary>
    [JsonProperty("snmp_version")]
    public SnmpVersion SnmpVersion { get; set; }

    /// <summary>Community string (v1/v2c) or context</summary>
    [JsonProperty("community")]
    public string? Community { get; set; }

    /// <summary>Enterprise OID</summary>
    [JsonProperty("enterprise_oid")]
    public string? EnterpriseOid { get; set; }

    /// <summary>Generic trap type (0-6)</summary>
    [JsonProperty("generic_trap")]
    public int? GenericTrap { get; set; }

    /// <summary>Specific trap code</summary>
    [JsonProperty("specific_trap")]
    public int? SpecificTrap { get; set; }

    /// <summary>Trap uptime in hundredths of seconds</summary>
    [JsonProperty("trap_uptime")]
    public uint? TrapUptime { get; set; }

    /// <summary>Trap variable bindings as JSON</summary>
    [JsonProperty("variable_bindings")]
    public string? VariableBindings { get; set; }

    /// <summary>Decoded trap message</summary>
    [JsonProperty("decoded_message")]
    public string? DecodedMessage { get; set; }

    /// <summary>When trap was received</summary>
    [JsonProperty("received_at")]
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Site ID</summary>
    [JsonProperty("site_id")]
    public int? SiteId { get; set; }

    /// <summary>Client ID</summary>
    [JsonProperty("client_id")]
    public int? ClientId { get; set; }

    /// <summary>
    /// Trap version as string (v1, v2c, v3)
    /// </summary>
    [JsonProperty("trapVersion")]
    public string TrapVersion { get; set; } = "v2c";

    /// <summary>
    /// Trap OID (trap identifier)
    /// </summary>
    [JsonProperty("trapOid")]
    public string TrapOid { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable trap name if known
    /// </summary>
    [JsonProperty("trapName")]
    public string? TrapName { get; set; }

    /// <summary>
    /// All variable bindings in the trap as key-value pairs
    /// </summary>
    [JsonProperty("variables")]
    public Dictionary<string, object?> Variables { get; set; } = new();
}

/// <summary>
/// SNMP version
/// </summary>
public enum SnmpVersion
{
    [EnumMember(Value = "v1")]
    V1 = 1,
    [EnumMember(Value = "v2c")]
    V2c = 2,
    [EnumMember(Value = "v3")]
    V3 = 3
}
