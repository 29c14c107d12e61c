using System.Net;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Monitors;

/// <summary>
/// Collects switch port information from managed switches via SNMP.
/// Supports standard IF-MIB, LLDP, PoE (PethPsePortTable), and MAC address table.
/// </summary>
public class SwitchPortCollector
{
    private readonly SnmpSettings _settings;
    private readonly ILogger _logger;

    // ── SNMP OIDs: IF-MIB (RFC 2863) — Interface table ─────────────
    private const string OidIfDescr         = "1.3.6.1.2.1.2.2.1.2";       // ifDescr
    private const string OidIfType          = "1.3.6.1.2.1.2.2.1.3";       // ifType
    private const string OidIfSpeed         = "1.3.6.1.2.1.2.2.1.5";       // ifSpeed
    private const string OidIfAdminStatus   = "1.3.6.1.2.1.2.2.1.7";       // ifAdminStatus
    private const string OidIfOperStatus    = "1.3.6.1.2.1.2.2.1.8";       // ifOperStatus
    private const string OidIfInOctets      = "1.3.6.1.2.1.2.2.1.10";      // ifInOctets
    private const string OidIfOutOctets     = "1.3.6.1.2.1.2.2.1.16";      // ifOutOctets
    private const string OidIfInErrors      = "1.3.6.1.2.1.2.2.1.14";      // ifInErrors
    private const string OidIfOutErrors     = "1.3.6.1.2.1.2.2.1.20";      // ifOutErrors
    private const string OidIfInDiscards    = "1.3.6.1.2.1.2.2.1.13";      // ifInDiscards
    private const string OidIfOutDiscards   = "1.3.6.1.2.1.2.2.1.19";      // ifOutDiscards
    private const string OidIfAlias         = "1.3.6.1.2.1.31.1.1.1.18";   // ifAlias
    private const string OidIfHighSpeed     = "1.3.6.1.2.1.31.1.1.1.15";   // ifHighSpeed (Mbps)
    private const string OidIfName          = "1.3.6.1.2.1.31.1.1.1.1";    // ifName

    // ── LLDP-MIB (IEEE 802.1AB) — Remote neighbors ────────────────
    private const string OidLldpRemChassisIdSubtype = "1.0.8802.1.1.2.1.4.1.1.4";
    private const string OidLldpRemChassisId        = "1.0.8802.1.1.2.1.4.1.1.5";
    private const string OidLldpRemPortIdSubtype    = "1.0.8802.1.1.2.1.4.1.1.6";
    private const string OidLldpRemPortId           = "1.0.8802.1.1.2.1.4.1.1.7";
    private const string OidLldpRemPortDesc         = "1.0.8802.1.1.2.1.4.1.1.8";
    private const string OidLldpRemSysName          = "1.0.8802.1.1.2.1.4.1.1.9";
    private const string OidLldpRemSysDesc          = "1.0.8802.1.1.2.1.4.1.1.10";
    private const string OidLldpRemSysCapSupported  = "1.0.8802.1.1.2.1.4.1.1.11";
    private const string OidLldpRemSysCapEnabled    = "1.0.8802.1.1.2.1.4.1.1.12";
    private const string OidLldpRemManAddrIfId      = "1.0.8802.1.1.2.1.4.2.1.4"; // Mgmt address → port mapping

    // LLDP Local port info
    private const string OidLldpLocPortIdSubtype    = "1.0.8802.1.1.2.1.3.7.1.2";
    private const string OidLldpLocPortId           = "1.0.8802.1.1.2.1.3.7.1.3";
    private const string OidLldpLocPortDesc         = "1.0.8802.1.1.2.1.3.7.1.4";

    // ── LLDP-MED (ANSI/TIA-1057) — Endpoint Discovery Extension ───
    // These OIDs provide rich endpoint identity: manufacturer, model,
    // device class, serial number — used to classify connected devices
    // like Polycom phones, Yealink, Avaya, etc.
    private const string OidLldpMedRemDeviceClass   = "1.0.8802.1.1.2.1.5.4795.1.3.1.1.3"; // medRemMediaCapabilities / deviceClass
    private const string OidLldpMedRemHwRev         = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.1"; // medRemHardwareRev
    private const string OidLldpMedRemFwRev         = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.2"; // medRemFirmwareRev
    private const string OidLldpMedRemSwRev         = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.3"; // medRemSoftwareRev
    private const string OidLldpMedRemSerialNum     = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.4"; // medRemSerialNum
    private const string OidLldpMedRemMfgName       = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.5"; // medRemMfgName
    private const string OidLldpMedRemModelName     = "1.0.8802.1.1.2.1.5.4795.1.3.3.1.6"; // medRemModelName

    // ── PoE: PethPsePortTable (RFC 3621) ──────────────────────────
    private const string OidPethPsePortAdminEnable  = "1.3.6.1.2.1.105.1.1.1.3";
    private const string OidPethPsePortDetectStatus = "1.3.6.1.2.1.105.1.1.1.6";
    private const string OidPethPsePortPowerClass   = "1.3.6.1.2.1.105.1.1.1.10";

    // PoE main PSE
    private const string OidPethMainPsePower        = "1.3.6.1.2.1.105.1.3.1.1.2"; // Available power
    private const string OidPethMainPseConsumption  = "1.3.6.1.2.1.105.1.3.1.1.4"; // Consumed power

    // ── ENTITY-MIB (RFC 2737) — Hardware/Software inventory ──────
    private const string OidEntPhysicalModelName    = "1.3.6.1.2.1.47.1.1.1.1.13"; // entPhysicalModelName
    private const string OidEntPhysicalSerialNum    = "1.3.6.1.2.1.47.1.1.1.1.11"; // entPhysicalSerialNum
    private const string OidEntPhysicalClass        = "1.3.6.1.2.1.47.1.1.1.1.5";  // entPhysicalClass
    private const string OidSysName                 = "1.3.6.1.2.1.1.5.0";         // sysName
    private const string OidSysDescr                = "1.3.6.1.2.1.1.1.0";         // sysDescr

    // Physical ifType values — everything else is virtual/management/internal
    private static readonly HashSet<int> PhysicalPortTypes = new()
    {
        6,   // ethernetCsmacd — standard Ethernet (copper & fiber)
        62,  // fastEther — 100Mbit Ethernet (auto-negotiation media)
        69,  // fastEtherFX — 100Base-FX fiber
        117, // gigabitEthernet — 1000Base-T or fiber
        // Note: 161/ieee8023adLag excluded — LAG bundles are switch-level, not physical ports
        // For LAG types, the individual ports are already included with their own ifType
    };

    // Track previous SNMP error counters per device:ifIndex for delta calculation
    private static readonly Dictionary<string, (long InErrors, long OutErrors)> _prevErrors = new();

    public SwitchPortCollector(SnmpSettings settings, ILogger? logger = null)
    {
        _settings = settings;
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Collect complete switch port data from a managed switch.
    /// </summary>
    public async Task<SwitchPortSnapshot?> CollectFromDeviceAsync(MonitoredDevice device, int deviceId = 0, CancellationToken cancellationToken = default)
    {
        var type = device.DeviceType;
        // Router and firewall devices bypass the ifType and name filters and the physical-port
        // marking, so this flag changes what counts as a port for the whole collection.
        _isRouterFirewall = type == DeviceType.Router || type == DeviceType.Firewall;

        // v3 is used only when the version is "v3" and a user name is set. Any other combination
        // falls back to v2c with the community string.
        if (device.SnmpVersion == "v3" && !string.IsNullOrEmpty(device.SnmpV3User))
        {
            _useV3 = true;
            _v3User = device.SnmpV3User;
            _v3AuthProtocol = device.SnmpV3AuthProtocol;
            _v3AuthKey = device.SnmpV3AuthKey;
            _v3PrivProtocol = device.SnmpV3PrivProtocol;
            _v3PrivKey = device.SnmpV3PrivKey;
        }
        else
        {
            _useV3 = false;
        }

        // The per-device v3 state and router flag are instance fields. Resetting them in finally
        // keeps one device's credentials, engine report or router mode from leaking into the next
        // call, even when collection throws. Because of this shared state, one instance must not
        // collect from two devices concurrently.
        try
        {
            return await CollectAsync(device.IpAddress, device.SnmpCommunity, deviceId, cancellationToken);
        }
        finally
        {
            _isRouterFirewall = false;
            _useV3 = false;
            // Clearing the cached report forces a fresh engine discovery for the next device. A
            // report from another agent would carry the wrong engine ID.
            _v3Report = null; // Reset Engine ID discovery cache
        }
    }

    /// <summary>
    /// When called directly, this uses whatever v3 and router state is already on the instance. The
    /// flags default to false, so a direct call is v2c in switch mode. The method returns null on
    /// any unhandled failure instead of throwing.
    /// </summary>
    public async Task<SwitchPortSnapshot?> CollectAsync(string ipAddress, string community, int deviceId = 0, CancellationToken cancellationToken = default)
    {
        _logger.Information("Collecting switch port data from {IP}", ipAddress);

        try
        {
            // IPAddress.Parse throws on a hostname or malformed address. The outer catch turns
            // that into a null result.
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            // A zero or negative configured timeout falls back to 5000 ms.
            var timeout = _settings.TimeoutMs > 0 ? _settings.TimeoutMs : 5000;

            // SNMPv3 Engine ID discovery (required before any v3 request)
            if (_useV3)
            {
                await EnsureV3Discovery(endpoint, timeout, cancellationToken);
            }

            var snapshot = new SwitchPortSnapshot
            {
                DeviceId = deviceId,
                IpAddress = ipAddress,
                CollectedAt = DateTime.UtcNow
            };

            // Step 1: Get system info
            await CollectSystemInfo(endpoint, community, timeout, snapshot, cancellationToken);

            // Step 1b: For known large chassis switches, raise the SNMP timeout
            // to prevent timeouts during the table walks
            var sysInfo = (snapshot.Model + " " + snapshot.SysDescr).ToLowerInvariant();
            // This list is duplicated in MarkPhysicalPorts. Keep both in step so the timeout boost
            // and the all-physical rule apply to the same models.
            var chassisModels = new[] { "8212", "8206", "8200", "5412", "5406", "5400", "e8200", "e5400", "4208", "4204" };
            if (chassisModels.Any(m => sysInfo.Contains(m)))
            {
                // Math.Max only raises the timeout. A configured 20000 ms stays 20000, while 5000
                // becomes 15000.
                timeout = Math.Max(timeout, 15000); // at least 15s for chassis switches
                _logger.Information("Chassis switch detected ({Model}) — timeout increased to {Timeout}ms", snapshot.Model, timeout);
            }

            // Step 2: Get interface table (ifDescr, ifType, ifSpeed, ifAdminStatus, ifOperStatus)
            var ifData = await WalkTable(endpoint, community, timeout, new[]
            {
                OidIfDescr, OidIfType, OidIfSpeed, OidIfAdminStatus, OidIfOperStatus, OidIfName, OidIfHighSpeed, OidIfAlias
            }, cancellationToken);

            // Step 3: Get interface counters
            var counterData = await WalkTable(endpoint, community, timeout, new[]
            {
                OidIfInOctets, OidIfOutOctets, OidIfInErrors, OidIfOutErrors, OidIfInDiscards, OidIfOutDiscards
            }, cancellationToken);

            // Step 4: Build port list
            BuildPortList(snapshot, ifData, counterData);
            // Error deltas must be computed right after the port list is built. They compare the
            // raw counters against the previous poll of the same device and ifIndex.
            ComputeErrorDeltas(ipAddress, snapshot);

            // Step 5: Get PoE data
            await CollectPoeData(endpoint, community, timeout, snapshot, cancellationToken);

            // Step 6: Get LLDP neighbor data
            await CollectLldpData(endpoint, community, timeout, snapshot, cancellationToken);

            // Step 7: Merge LLDP neighbor info into port data
            MergeLldpIntoPortData(snapshot);

            // Step 8: MAC OUI vendor lookup — classify ports without LLDP using
            // the device's MAC address OUI prefix
            await ClassifyPortsByMacOui(endpoint, community, timeout, snapshot, cancellationToken);

            // Step 9: Get entity model/serial
            await CollectEntityData(endpoint, community, timeout, snapshot, cancellationToken);

            // Step 10: Calculate physical port count
            // For router/firewall devices, everything reported via SNMP is a real interface (eth0, red0, etc.)
            if (!_isRouterFirewall)
            {
                // For switches, MarkPhysicalPorts may trim ports beyond the model's expected
                // count. Routers keep every port that BuildPortList kept.
                MarkPhysicalPorts(snapshot);
            }
            // Ports with any other OperStatus value (for example testing or dormant) count toward
            // TotalPorts but toward neither PortsUp nor PortsDown.
            var physicalPorts = _isRouterFirewall ? snapshot.Ports : snapshot.Ports.Where(p => p.IsPhysical).ToList();
            snapshot.TotalPorts = physicalPorts.Count;
            snapshot.PortsUp = physicalPorts.Count(p => p.OperStatus == PortOperStatus.Up);
            snapshot.PortsDown = physicalPorts.Count(p => p.OperStatus == PortOperStatus.Down);

            _logger.Information("Collected {Total} ports ({Up} up, {Down} down), {Neighbors} LLDP neighbors from {IP}",
                snapshot.TotalPorts, snapshot.PortsUp, snapshot.PortsDown, snapshot.LldpNeighbors.Count, ipAddress);

            return snapshot;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to collect switch port data from {IP}", ipAddress);
            return null;
        }
    }

    // ── SNMP Get/Walk helpers ──────────────────────────────────────

    /// <summary>
    /// Collect system information (sysName, sysDescr).
    /// </summary>
    private async Task CollectSystemInfo(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            // Both scalars are fetched in one GET. A failure leaves SysName and SysDescr at their
            // defaults, and collection continues.
            var vars = await SnmpGet(endpoint, community, timeout, new[] { OidSysName, OidSysDescr }, ct);
            foreach (var v in vars)
            {
                var oid = v.Id.ToString();
                if (oid == OidSysName) snapshot.SysName = v.Data.ToString() ?? "";
                else if (oid == OidSysDescr) snapshot.SysDescr = v.Data.ToString() ?? "";
            }
            // Hostname always mirrors sysName. It is empty if the GET failed.
            snapshot.Hostname = snapshot.SysName;
        }
        catch (Exception ex)
        {
            _logger.Debug("Failed to get system info from {IP}: {Error}", endpoint.Address, ex.Message);
        }
    }

    /// <summary>
    /// Build the complete port list from interface + counter data.
    /// Detects media type, calculates link speed, merges counter data.
    /// </summary>
    private void BuildPortList(SwitchPortSnapshot snapshot,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, ISnmpData>> ifData,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, ISnmpData>> counterData)
    {
        // ifData keys: OID → { ifIndex → value }
        var ifType = ifData.ContainsKey(OidIfType) ? ifData[OidIfType] : new();
        var ifDescr = ifData.ContainsKey(OidIfDescr) ? ifData[OidIfDescr] : new();
        var ifName = ifData.ContainsKey(OidIfName) ? ifData[OidIfName] : new();
        var ifSpeed = ifData.ContainsKey(OidIfSpeed) ? ifData[OidIfSpeed] : new();
        var ifHighSpeed = ifData.ContainsKey(OidIfHighSpeed) ? ifData[OidIfHighSpeed] : new();
        var ifAdminStatus = ifData.ContainsKey(OidIfAdminStatus) ? ifData[OidIfAdminStatus] : new();
        var ifOperStatus = ifData.ContainsKey(OidIfOperStatus) ? ifData[OidIfOperStatus] : new();
        var ifAlias = ifData.ContainsKey(OidIfAlias) ? ifData[OidIfAlias] : new();

        // Collect all known interface indices (ifType is keyed by ifIndex)
        var allIndices = new System.Collections.Generic.HashSet<int>(ifType.Keys);
        // Also include any indices from descr that may not have type specified
        foreach (var idx in ifDescr.Keys) allIndices.Add(idx);

        _logger.Debug("BuildPortList: {TotalIndexes} total ifIndexes from SNMP for {IP}",
            allIndices.Count, snapshot.IpAddress);

        // Port renumbering: build sequential port numbers from physical interfaces only
        int physicalPortNumber = 1; // Sequential counter for physical ports
        int skippedType = 0; // Skipped by ifType (virtual/management/internal)
        int skippedName = 0; // Skipped by name filter

        foreach (var idx in allIndices.OrderBy(i => i))
        {
            // A missing ifType reads as 0. That is never in PhysicalPortTypes, so a descr-only row
            // is dropped for switches but kept for routers.
            var type = GetIntValue(ifType, idx);
            var descr = GetStringValue(ifDescr, idx);
            var nameStr = GetStringValue(ifName, idx);

            // Router/firewall devices: skip loopback, sit0, dummy — everything else is a real interface
            if (_isRouterFirewall)
            {
                if (IsRouterInternalPort(descr, nameStr)) continue;
                // Fall through to add the port below
            }
            else
            {
                // Primary filter: only keep actual physical Ethernet ports
                // This filters out VLAN, Trk, Workgroup, OutOfBand, loopback, etc.
                if (!PhysicalPortTypes.Contains(type))
                {
                    skippedType++;
                    // Log non-physical types that are not expected
                    if (type == 1) { /* other — skip silently */ }
                    else if (type == 53) { /* propVirtual — Trk LAG aggregates — skip silently */ }
                    else if (type == 131) { /* tunnel — GRE, sit0 — skip silently */ }
                    else if (type == 136) { /* l2vlan — Linux VLAN interfaces — skip silently */ }
                    else _logger.Debug("Skipped ifIndex {Idx} (ifType={Type}, name='{Name}', descr='{Descr}')", idx, type, nameStr, descr);
                    continue;
                }

                // Secondary filter: skip management/VLAN/internal even with physical type
                if (IsNonPhysicalPort(descr, nameStr))
                {
                    skippedName++;
                    _logger.Debug("Skipped ifIndex {Idx} by name filter (name='{Name}', descr='{Descr}')", idx, nameStr, descr);
                    continue;
                }
            }

            var port = new SwitchPortInfo
            {
                IfIndex = idx,
                PortNumber = physicalPortNumber++, // Renumber sequentially
                PortName = !string.IsNullOrEmpty(nameStr) ? nameStr : descr,
                IfDescr = descr,
                IfAlias = GetStringValue(ifAlias, idx),
                AdminStatus = (PortAdminStatus)GetIntValue(ifAdminStatus, idx),
                OperStatus = (PortOperStatus)GetIntValue(ifOperStatus, idx),
                MediaType = DetectMediaType(descr, nameStr),
            };

            // Speed: prefer ifHighSpeed (Mbps), fallback to ifSpeed (bps) / 1M
            var highSpeed = GetLongValue(ifHighSpeed, idx);
            if (highSpeed > 0)
            {
                port.SpeedMbps = highSpeed;
            }
            else
            {
                var speedBps = GetLongValue(ifSpeed, idx);
                port.SpeedMbps = speedBps / 1_000_000;
            }

            // Merge counters
            if (counterData.ContainsKey(OidIfInOctets))
                port.InOctets = GetLongValue(counterData[OidIfInOctets], idx);
            if (counterData.ContainsKey(OidIfOutOctets))
                port.OutOctets = GetLongValue(counterData[OidIfOutOctets], idx);
            if (counterData.ContainsKey(OidIfInErrors))
                port.InErrors = GetLongValue(counterData[OidIfInErrors], idx);
            if (counterData.ContainsKey(OidIfOutErrors))
                port.OutErrors = GetLongValue(counterData[OidIfOutErrors], idx);
            if (counterData.ContainsKey(OidIfInDiscards))
                port.InDiscards = GetLongValue(counterData[OidIfInDiscards], idx);
            if (counterData.ContainsKey(OidIfOutDiscards))
                port.OutDiscards = GetLongValue(counterData[OidIfOutDiscards], idx);

            snapshot.Ports.Add(port);
        }

        _logger.Information(
            "BuildPortList for {IP}: {Total} ifIndexes, {Kept} physical ports kept, {SkippedType} skipped by ifType, {SkippedName} skipped by name",
            snapshot.IpAddress, allIndices.Count, snapshot.Ports.Count, skippedType, skippedName);
    }

    // ── PoE ────────────────────────────────────────────────────────

    /// <summary>
    /// Collect PoE data from PethPsePortTable.
    /// </summary>
    private async Task CollectPoeData(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            var poeData = await WalkTable(endpoint, community, timeout, new[]
            {
                OidPethPsePortAdminEnable, OidPethPsePortDetectStatus, OidPethPsePortPowerClass
            }, ct);

            // An empty result means no PoE table was returned. Every port keeps its default PoE
            // values.
            if (!poeData.Any())
            {
                _logger.Debug("No PoE data available from {IP}", endpoint.Address);
                return; // No PoE support
            }

            var adminEnable = poeData.ContainsKey(OidPethPsePortAdminEnable) ? poeData[OidPethPsePortAdminEnable] : new();
            var detectStatus = poeData.ContainsKey(OidPethPsePortDetectStatus) ? poeData[OidPethPsePortDetectStatus] : new();
            var powerClass = poeData.ContainsKey(OidPethPsePortPowerClass) ? poeData[OidPethPsePortPowerClass] : new();

            // Merge PoE data into matching ports by PortIndex
            foreach (var port in snapshot.Ports)
            {
                // The PoE table is looked up by the port's ifIndex, so PoE data only lands where
                // the agent's PoE index matches the ifIndex. Ports whose admin enable is not 1,
                // including those with no entry at all, are left untouched.
                var index = port.IfIndex;
                var enabled = GetIntValue(adminEnable, index);
                if (enabled == 1)
                {
                    port.PoeEnabled = true;
                    var status = GetIntValue(detectStatus, index);
                    // An unlisted or missing detect status (0) maps to Disabled, not Unknown.
                    port.PoeStatus = status switch
                    {
                        1 => PoeStatus.Disabled,
                        2 => PoeStatus.Searching,
                        3 => PoeStatus.DeliveringPower,
                        4 => PoeStatus.Fault,
                        5 => PoeStatus.Test,
                        6 => PoeStatus.OtherFault,
                        _ => PoeStatus.Disabled
                    };

                    var classValue = GetIntValue(powerClass, index);
                    // The agent's class value is one above the PoE class number: 1 is Class 0, up
                    // to 5 for Class 4. Anything else, including a missing value, is "Unknown".
                    port.PoePowerClass = classValue switch
                    {
                        1 => "Class 0 (0.44-12.95W)",
                        2 => "Class 1 (0.44-3.84W)",
                        3 => "Class 2 (3.84-6.49W)",
                        4 => "Class 3 (6.49-12.95W)",
                        5 => "Class 4 (12.95-25.5W)",
                        _ => "Unknown"
                    };
                }
            }

            _logger.Debug("PoE data collected for {Count} ports from {IP}",
                snapshot.Ports.Count(p => p.PoeEnabled), endpoint.Address);
        }
        catch (Exception ex)
        {
            _logger.Debug("PoE data not available from {IP}: {Error}", endpoint.Address, ex.Message);
        }
    }

    // ── LLDP ───────────────────────────────────────────────────────

    /// <summary>
    /// Parse an LLDP OID to extract the numeric local port index.
    /// LLDP table OIDs have composite indices: baseOid.{timeMark}.{localPort}.{remIndex}.
    /// We use only the last 2 components as our dictionary key so all sub-table entries
    /// for the same remote device are grouped together regardless of timeMark.
    /// </summary>
    private static (int localPortIndex, string key)? ParseLldpIndex(string fullOid, string baseOid)
    {
        // Entries outside this branch, and suffixes with fewer than three components, are ignored
        // rather than misparsed.
        if (!fullOid.StartsWith(baseOid + ".")) return null;
        var suffix = fullOid.Substring(baseOid.Length + 1).Split('.');
        if (suffix.Length < 3) return null;
        // The second component (local port) is returned as the port index. A non-numeric local
        // port drops the row.
        if (!int.TryParse(suffix[1], out var localPortIndex)) return null;
        // Use last 2 components (localPort.remIndex) as the cross-table key
        var key = $"{suffix[1]}.{suffix[2]}";
        return (localPortIndex, key);
    }

    /// <summary>
    /// Walk a single LLDP OID branch and return a dict of key → (localPortIndex, valueData).
    /// </summary>
    private async Task<System.Collections.Generic.Dictionary<string, (int portIndex, ISnmpData? data)>> WalkLldpOid(
        IPEndPoint endpoint, string community, int timeout, string baseOid, CancellationToken ct)
    {
        var result = new System.Collections.Generic.Dictionary<string, (int, ISnmpData?)>();
        var vars = await WalkOid(endpoint, community, timeout, baseOid, ct);
        foreach (var v in vars)
        {
            var parsed = ParseLldpIndex(v.Id.ToString(), baseOid);
            if (parsed.HasValue)
                result[parsed.Value.key] = (parsed.Value.localPortIndex, v.Data);
        }
        return result;
    }

    /// <summary>
    /// Collect LLDP neighbor data — parallel OID walks for much faster performance.
    /// </summary>
    private async Task CollectLldpData(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            // Get the sysName table first to know which ports have neighbors
            var sysNames = await WalkLldpOid(endpoint, community, timeout, OidLldpRemSysName, ct);

            if (!sysNames.Any())
            {
                _logger.Debug("No LLDP neighbor data from {IP}", endpoint.Address);
                return;
            }

            // Walk all related OIDs in parallel
            var chassisIdSubtypesTask = WalkLldpOid(endpoint, community, timeout, OidLldpRemChassisIdSubtype, ct);
            var chassisIdsTask        = WalkLldpOid(endpoint, community, timeout, OidLldpRemChassisId, ct);
            var portIdsTask           = WalkLldpOid(endpoint, community, timeout, OidLldpRemPortId, ct);
            var portDescsTask         = WalkLldpOid(endpoint, community, timeout, OidLldpRemPortDesc, ct);
            var sysDescsTask          = WalkLldpOid(endpoint, community, timeout, OidLldpRemSysDesc, ct);
            var capsEnabledTask       = WalkLldpOid(endpoint, community, timeout, OidLldpRemSysCapEnabled, ct);

            await Task.WhenAll(chassisIdSubtypesTask, chassisIdsTask, portIdsTask, portDescsTask, sysDescsTask, capsEnabledTask);

            // Reading Result is safe here because WhenAll has already completed. A failed walk
            // would have thrown at the await and sent control to the catch.
            var chassisIdSubtypes = chassisIdSubtypesTask.Result;
            var chassisIds        = chassisIdsTask.Result;
            var portIds           = portIdsTask.Result;
            var portDescs         = portDescsTask.Result;
            var sysDescs          = sysDescsTask.Result;
            var capsEnabled       = capsEnabledTask.Result;

            // Process all LLDP neighbor table rows
            foreach (var kvp in sysNames)
            {
                var key = kvp.Key;
                var localPortNum = kvp.Value.portIndex;
                var sysNameStr = kvp.Value.data?.ToString() ?? "";

                // Determine if chassis ID is MAC address (subtype 4 in LLDP-MIB)
                var chassisIdSub = 0;
                if (chassisIdSubtypes.ContainsKey(key))
                {
                    var subData = chassisIdSubtypes[key].data;
                    if (subData != null) int.TryParse(subData.ToString(), out chassisIdSub);
                }
                var chassisIdData = chassisIds.ContainsKey(key) ? chassisIds[key].data : null;

                // Parse chassis ID: MAC binary (subtype 4), name, or agent circuit ID
                string chassisMac = "";
                string chassisName = "";
                // Both branches use FormatLldpMac. A 6-byte or binary chassis ID is shown as hex
                // even when the subtype is not 4. Only ChassisIdIsMac reflects the subtype.
                if (chassisIdSub == 4) // macAddress subtype
                    chassisMac = FormatLldpMac(chassisIdData);
                else
                    chassisName = FormatLldpMac(chassisIdData);

                var portIdStr   = portIds.ContainsKey(key) ? FormatLldpField(portIds[key].data) : "";
                var portDescStr = portDescs.ContainsKey(key) ? portDescs[key].data?.ToString() ?? "" : "";
                var sysDescStr  = sysDescs.ContainsKey(key) ? sysDescs[key].data?.ToString() ?? "" : "";

                var neighbor = new LldpNeighbor
                {
                    LocalPortIndex     = localPortNum,
                    RemoteSysName      = sysNameStr,
                    RemoteChassisId    = !string.IsNullOrEmpty(chassisMac) ? chassisMac : chassisName,
                    RemotePortId       = portIdStr,
                    RemotePortDesc     = portDescStr,
                    RemoteSysDesc      = sysDescStr,
                    ChassisIdIsMac     = (chassisIdSub == 4),
                };

                // Find local port name
                var localPort = snapshot.Ports.FirstOrDefault(p => p.IfIndex == localPortNum);
                if (localPort != null) neighbor.LocalPortName = localPort.PortName;

                // Parse capabilities bitmask
                if (capsEnabled.ContainsKey(key))
                {
                    neighbor.RemoteCapabilities = ParseLldpCapabilities(capsEnabled[key].data);
                    neighbor.RemoteDeviceType = ClassifyFromCapabilities(neighbor.RemoteCapabilities, neighbor.RemoteSysDesc);
                }
                else
                {
                    neighbor.RemoteDeviceType = ClassifyFromDescription(neighbor.RemoteSysDesc, neighbor.RemoteSysName);
                }

                // Fallback: some switches (AOS-S, older procurve) return empty sysName/sysDesc in
                // their sub-table. Use whatever we have — portDesc is often the best identifier
                if (string.IsNullOrWhiteSpace(neighbor.RemoteSysName))
                {
                    neighbor.RemoteSysName = !string.IsNullOrWhiteSpace(neighbor.RemotePortDesc)
                        ? neighbor.RemotePortDesc
                        : !string.IsNullOrWhiteSpace(neighbor.RemoteChassisId)
                            ? neighbor.RemoteChassisId
                            : "Unknown LLDP device";
                }

                snapshot.LldpNeighbors.Add(neighbor);
                _logger.Debug(
                    "LLDP neighbor on port {Port}: {Name} ({Type}) caps=[{Caps}]",
                    localPortNum,
                    neighbor.RemoteSysName,
                    neighbor.RemoteDeviceType,
                    string.Join(",", neighbor.RemoteCapabilities));
            }

            // Collect management address from LLDP (separate table)
            await CollectLldpMgmtAddresses(endpoint, community, timeout, snapshot, ct);

            // ── LLDP-MED remote data (Polycom, Yealink, etc.) ──
            await CollectLldpMedData(endpoint, community, timeout, snapshot, ct);

            _logger.Information("LLDP: {Count} neighbors found on {IP}", snapshot.LldpNeighbors.Count, endpoint.Address);
        }
        catch (Exception ex)
        {
            _logger.Warning("LLDP collection failed on {IP}: {Error}", endpoint.Address, ex.Message);
        }
    }

    /// <summary>
    /// Collect LLDP-MED endpoint data — manufacturer, model, serial, firmware of remote devices.
    /// This populates rich device info for Polycom, Yealink, Avaya, Cisco IP phones, VoIP endpoints.
    /// </summary>
    private async Task CollectLldpMedData(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            // These walks run one after another rather than in parallel. A failure in any of them
            // skips all MED enrichment for the device.
            var mfgNames    = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemMfgName, ct);
            var modelNames  = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemModelName, ct);
            var serialNums  = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemSerialNum, ct);
            var fwRevs      = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemFwRev, ct);
            var hwRevs      = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemHwRev, ct);
            var deviceClass = await WalkLldpOid(endpoint, community, timeout, OidLldpMedRemDeviceClass, ct);

            // Merge LLDP-MED data into already-parsed neighbors by local port index
            foreach (var neighbor in snapshot.LldpNeighbors)
            {
                // Find matching MED entry — index follows same key pattern as standard LLDP
                var medKey = mfgNames.Keys.FirstOrDefault(k => k.StartsWith(neighbor.LocalPortIndex + "."))
                          ?? modelNames.Keys.FirstOrDefault(k => k.StartsWith(neighbor.LocalPortIndex + "."));

                if (medKey != null)
                {
                    if (mfgNames.ContainsKey(medKey))
                        neighbor.RemoteManufacturer = mfgNames[medKey].data?.ToString() ?? "";
                    if (modelNames.ContainsKey(medKey))
                        neighbor.RemoteModel       = modelNames[medKey].data?.ToString() ?? "";
                    if (serialNums.ContainsKey(medKey))
                        neighbor.RemoteSerial      = serialNums[medKey].data?.ToString() ?? "";
                    if (fwRevs.ContainsKey(medKey))
                        neighbor.RemoteFirmware    = fwRevs[medKey].data?.ToString() ?? "";
                    if (hwRevs.ContainsKey(medKey))
                        neighbor.RemoteHardwareRev = hwRevs[medKey].data?.ToString() ?? "";
                    if (deviceClass.ContainsKey(medKey))
                    {
                        // A missing or non-numeric class parses to 0.
                        int.TryParse(deviceClass[medKey].data?.ToString() ?? "0", out var mc);
                        neighbor.RemoteMedDeviceClass = mc;
                        // Device class 4 (network connectivity) on a still unclassified neighbor → Switch
                        if (mc == 4 && neighbor.RemoteDeviceType == ConnectedDeviceType.Unknown)
                            neighbor.RemoteDeviceType = ConnectedDeviceType.Switch;
                    }

                    if (!string.IsNullOrWhiteSpace(neighbor.RemoteManufacturer))
                        _logger.Debug(
                            "LLDP-MED port {Port}: mfg={Mfg} model={Model} serial={Serial}",
                            neighbor.LocalPortIndex,
                            neighbor.RemoteManufacturer,
                            neighbor.RemoteModel,
                            neighbor.RemoteSerial);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug("LLDP-MED data not available: {Error}", ex.Message);
        }
    }

    private async Task CollectLldpMgmtAddresses(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            var mgmtAddrs = await WalkOid(endpoint, community, timeout, OidLldpRemManAddrIfId, ct);
            foreach (var v in mgmtAddrs)
            {
                // OID: ...4.2.1.4.{timeMark}.{localPort}.{remIndex}.{addrSubtype}.{addrLen}.{octet1}.{octet2}.{octet3}.{octet4}
                var parts = v.Id.ToString().Substring(OidLldpRemManAddrIfId.Length + 1).Split('.');
                if (parts.Length < 9) continue;
                // A parse failure leaves 0. Port 0 matches nothing real, and iana 0 is skipped.
                int.TryParse(parts[1], out var localPort);
                int.TryParse(parts[3], out var iana);

                // IPv4 = IANA 1, parts[5..8] are the 4 octets of the IP
                if (iana == 1)
                {
                    var ip = $"{parts[5]}.{parts[6]}.{parts[7]}.{parts[8]}";
                    // Only the first neighbor on the local port gets the address. A later IPv4 row
                    // for the same port overwrites the earlier one.
                    var neighbor = snapshot.LldpNeighbors.FirstOrDefault(n => n.LocalPortIndex == localPort);
                    if (neighbor != null)
                        neighbor.RemoteMgmtIp = ip;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug("LLDP mgmt addr not available: {Error}", ex.Message);
        }
    }

    // ── Entity ─────────────────────────────────────────────────────

    /// <summary>
    /// Collect hardware model and serial number.
    /// </summary>
    private async Task CollectEntityData(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            // Find entity with class = 3 (chassis)
            var entClass = await WalkOid(endpoint, community, timeout, OidEntPhysicalClass, ct);
            int chassisIndex = -1;
            foreach (var v in entClass)
            {
                // OID: 1.3.6.1.2.1.47.1.1.1.1.5.{IDX}
                if (v.Data.ToString() == "3") // chassis
                {
                    var parts = v.Id.ToString().Split('.');
                    int.TryParse(parts.Last(), out chassisIndex);
                    break;
                }
            }

            // An index of 0 or below means no chassis was found. Model and SerialNumber then keep
            // their earlier values.
            if (chassisIndex > 0)
            {
                var oids = new[]
                {
                    $"{OidEntPhysicalModelName}.{chassisIndex}",
                    $"{OidEntPhysicalSerialNum}.{chassisIndex}"
                };
                var vars = await SnmpGet(endpoint, community, timeout, oids, ct);
                foreach (var v in vars)
                {
                    var oid = v.Id.ToString();
                    if (oid.StartsWith(OidEntPhysicalModelName))
                        snapshot.Model = v.Data.ToString()?.Trim() ?? "";
                    else if (oid.StartsWith(OidEntPhysicalSerialNum))
                        snapshot.SerialNumber = v.Data.ToString()?.Trim() ?? "";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug("Entity data not available from {IP}: {Error}", endpoint.Address, ex.Message);
        }
    }

    // ── LLDP data merge ───────────────────────────────────────────

    /// <summary>
    /// Merge LLDP neighbor info into port data for ports where LLDP data exists.
    /// </summary>
    private void MergeLldpIntoPortData(SwitchPortSnapshot snapshot)
    {
        foreach (var neighbor in snapshot.LldpNeighbors)
        {
            // Ports are matched by ifIndex. Neighbors on filtered-out interfaces are kept in
            // LldpNeighbors but set no port fields. With several neighbors on one port, the last
            // one wins.
            var port = snapshot.Ports.FirstOrDefault(p => p.IfIndex == neighbor.LocalPortIndex);
            if (port != null)
            {
                port.ConnectedDeviceName = neighbor.RemoteSysName;
                port.ConnectedDeviceIp = neighbor.RemoteMgmtIp;
                port.ConnectedDeviceType = neighbor.RemoteDeviceType;
                // Only set MAC if the chassis ID is actually a MAC
                if (neighbor.ChassisIdIsMac)
                    port.ConnectedDeviceMac = neighbor.RemoteChassisId;

                // Use LLDP-MED manufacturer/model if available (e.g. "Polycom VVX 350", "Cisco IP Phone CP-8845")
                if (!string.IsNullOrWhiteSpace(neighbor.RemoteManufacturer))
                    port.ConnectedDeviceVendor = neighbor.RemoteManufacturer;
                else
                    port.ConnectedDeviceVendor = DeriveVendor(neighbor.RemoteSysDesc);
                    
                // Model, serial and firmware are copied even when empty, replacing any earlier
                // value with the neighbor's.
                port.ConnectedDeviceModel = neighbor.RemoteModel;
                port.ConnectedDeviceSerial = neighbor.RemoteSerial;
                port.ConnectedDeviceFirmware = neighbor.RemoteFirmware;
            }
        }
    }

    /// <summary>
    /// Calculate error deltas from previous polling cycle.
    /// </summary>
    private void ComputeErrorDeltas(string ipAddress, SwitchPortSnapshot snapshot)
    {
        foreach (var port in snapshot.Ports)
        {
            var key = $"{ipAddress}:{port.IfIndex}";
            // The first poll of a port has no baseline, so its deltas keep their default. A
            // counter that drops, for example after a reboot or wrap, gives delta 0 rather than a
            // negative value.
            if (_prevErrors.TryGetValue(key, out var prev))
            {
                port.InErrorsDelta = port.InErrors >= prev.InErrors ? port.InErrors - prev.InErrors : 0;
                port.OutErrorsDelta = port.OutErrors >= prev.OutErrors ? port.OutErrors - prev.OutErrors : 0;
            }
            // The baseline is updated every poll, so the next delta covers only one interval.
            // Example: 120 now and 100 before gives 20.
            _prevErrors[key] = (port.InErrors, port.OutErrors);
        }
    }

    /// <summary>
    /// Walk the FDB (forwarding table) and classify ports that don't have LLDP
    /// by looking up MAC address OUI prefixes against a known vendor database.
    /// This catches IoT devices, smart plugs, cameras, VoIP phones, printers, etc.
    /// </summary>
    private async Task ClassifyPortsByMacOui(IPEndPoint endpoint, string community, int timeout,
        SwitchPortSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            // BP-FDB OID: 1.3.6.1.2.1.17.4.3.1.2 — Bridge Port to MAC mapping
            // Format: ...17.4.3.1.2.{MAC[0]}.{MAC[1]}.{MAC[2]}.{MAC[3]}.{MAC[4]}.{MAC[5]} = {bridgePort}
            string fdbPortOid = "1.3.6.1.2.1.17.4.3.1.2";
            var fdbResults = await WalkOid(endpoint, community, timeout, fdbPortOid, ct);
            // Without FDB entries there is nothing to classify, and MacCount keeps its default.
            if (fdbResults.Count == 0)
            {
                _logger.Debug("No FDB entries from {IP}, skipping MAC OUI classification", endpoint.Address);
                return;
            }

            // Also walk base-port → ifIndex mapping: ...17.1.4.1.2
            string basePortOid = "1.3.6.1.2.1.17.1.4.1.2";
            var basePortResults = await WalkOid(endpoint, community, timeout, basePortOid, ct);

            // Build bridge port → ifIndex mapping
            var bridgeToIfIndex = new Dictionary<int, int>();
            foreach (var v in basePortResults)
            {
                var id = v.Id.ToString();
                var lastDot = id.LastIndexOf('.');
                // The last OID component is the bridge port and the value is the ifIndex. Rows
                // that fail to parse are dropped.
                if (lastDot >= 0 && int.TryParse(id[(lastDot + 1)..], out var bridgePort) &&
                    int.TryParse(v.Data.ToString(), out var ifIdx))
                {
                    bridgeToIfIndex[bridgePort] = ifIdx;
                }
            }

            // For each FDB entry, extract MAC from OID and look up vendor/type
            var macPerPort = new Dictionary<int, List<string>>();
            foreach (var v in fdbResults)
            {
                var id = v.Id.ToString();
                // Skip the base OID prefix to get the 6-octet MAC
                var prefix = fdbPortOid + ".";
                if (!id.StartsWith(prefix)) continue;

                var suffix = id[prefix.Length..];
                var octets = suffix.Split('.');
                // Only plain 6-octet suffixes are accepted. Other index shapes are skipped.
                if (octets.Length != 6) continue;

                // Convert 6 decimal octets to MAC string "XX:XX:XX:XX:XX:XX"
                var mac = string.Join(":", octets.Select(o => int.TryParse(o, out var b) ? b.ToString("X2") : "00"));

                if (!int.TryParse(v.Data.ToString(), out var bridgePort)) continue;
                // FDB entries whose bridge port has no ifIndex mapping are dropped and never
                // counted.
                if (!bridgeToIfIndex.TryGetValue(bridgePort, out var ifIndex)) continue;

                if (!macPerPort.ContainsKey(ifIndex))
                    macPerPort[ifIndex] = new List<string>();
                macPerPort[ifIndex].Add(mac);
            }

            // Match MACs to ports by ifIndex and classify
            foreach (var port in snapshot.Ports)
            {
                if (!macPerPort.TryGetValue(port.IfIndex, out var macs)) continue;

                // MacCount is set even for down ports. Classification below only touches ports
                // that are up.
                port.MacCount = macs.Count;

                // Only enrich ports that are UP and have MACs
                if (port.OperStatus != PortOperStatus.Up || macs.Count == 0)
                    continue;

                // Don't overwrite LLDP data — only fill ports without LLDP info
                var hasLldpInfo = port.ConnectedDeviceType != ConnectedDeviceType.None &&
                                    port.ConnectedDeviceType != ConnectedDeviceType.Unknown;
                var hasMac = !string.IsNullOrEmpty(port.ConnectedDeviceMac);

                // With one MAC on the port, it is taken as the attached device. An LLDP MAC
                // already set is kept.
                if (macs.Count == 1) // Single device on the port — high confidence
                {
                    if (!hasMac)
                        port.ConnectedDeviceMac = macs[0];

                    if (!hasLldpInfo)
                    {
                        var classification = MacOuiLookup.Classify(macs[0]);
                        if (classification.HasValue)
                        {
                            port.ConnectedDeviceType = classification.Value.deviceType;
                            if (string.IsNullOrEmpty(port.ConnectedDeviceVendor))
                                port.ConnectedDeviceVendor = classification.Value.vendor;
                            _logger.Debug("MAC OUI: port {Port} on {IP} → {Type} ({Vendor}) via {MAC}",
                                port.PortName, endpoint.Address,
                                classification.Value.deviceType, classification.Value.vendor, macs[0]);
                        }
                        else
                        {
                            var vendor = MacOuiLookup.GetVendor(macs[0]);
                            if (!string.IsNullOrEmpty(vendor) && string.IsNullOrEmpty(port.ConnectedDeviceVendor))
                                port.ConnectedDeviceVendor = vendor;
                        }
                    }
                }
                else
                {
                    // Multiple MACs — could be many things (switch → many phones)
                    foreach (var mac in macs)
                    {
                        var classification = MacOuiLookup.Classify(mac);
                        if (classification.HasValue &&
                            (classification.Value.deviceType == ConnectedDeviceType.Phone ||
                             classification.Value.deviceType == ConnectedDeviceType.Camera))
                        {
                            if (!hasLldpInfo)
                                port.ConnectedDeviceType = classification.Value.deviceType;
                            if (string.IsNullOrEmpty(port.ConnectedDeviceVendor))
                                port.ConnectedDeviceVendor = classification.Value.vendor;
                            if (hasMac) // Keep an already assigned MAC
                                break;
                            port.ConnectedDeviceMac = mac;
                            break;
                        }
                    }
                    // Default to the first MAC if not already assigned
                    if (string.IsNullOrEmpty(port.ConnectedDeviceMac))
                        port.ConnectedDeviceMac = macs[0];
                }
            }

            _logger.Debug("MAC OUI classification complete for {IP}: {FdbCount} FDB entries, {Ports} ports enriched",
                endpoint.Address, fdbResults.Count, macPerPort.Count);
        }
        catch (Exception ex)
        {
            _logger.Debug("MAC OUI classification failed for {IP}: {Error}", endpoint.Address, ex.Message);
        }
    }

    // ── Raw SNMP helpers ───────────────────────────────────────────

    private async Task<IList<Variable>> SnmpGet(IPEndPoint endpoint, string community, int timeout, string[] oids, CancellationToken ct)
    {
        var variables = oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();

        // SNMPv3 path
        if (_useV3)
        {
            return await SnmpGetV3(endpoint, timeout, variables, ct);
        }

        // SNMPv2c path
        return await Task.Run(() =>
        {
            // The v2c GET runs on a thread-pool task. The token only stops a task that has not
            // started yet. The blocking call itself is bounded by the timeout.
            return Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), variables, timeout);
        }, ct);
    }

    private async Task<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, ISnmpData>>> WalkTable(
        IPEndPoint endpoint, string community, int timeout, string[] baseOids, CancellationToken ct)
    {
        var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, ISnmpData>>();

        foreach (var baseOid in baseOids)
        {
            var variables = await WalkOid(endpoint, community, timeout, baseOid, ct);
            var dict = new System.Collections.Generic.Dictionary<int, ISnmpData>();

            foreach (var v in variables)
            {
                var fullOid = v.Id.ToString();
                // Extract the ifIndex (last segment of OID)
                // The full OID is like 1.3.6.1.2.1.2.2.1.2.1 where 1 is ifIndex
                var suffix = fullOid.Substring(baseOid.Length + 1).Split('.');
                if (suffix.Length >= 1 &&
                    int.TryParse(suffix[suffix.Length - 1], out var ifIndex))
                {
                    dict[ifIndex] = v.Data;
                }
            }

            result[baseOid] = dict;
        }

        return result;
    }

    private async Task<IList<Variable>> WalkOid(IPEndPoint endpoint, string community, int timeout, string baseOid, CancellationToken ct)
    {
        // SNMPv3 path
        if (_useV3)
        {
            return await WalkOidV3(endpoint, timeout, baseOid, ct);
        }

        // SNMPv2c path
        var results = new System.Collections.Generic.List<Variable>();
        await Task.Run(() =>
        {
            // A walk failure is logged and thrown on, so a partial table never passes as a whole
            // one: the interface walks fail the snapshot, the other steps skip their data.
            try
            {
                // A max-repetitions value of 10 sets the number of rows per GetBulk. Larger tables
                // take more round trips.
                Messenger.BulkWalk(VersionCode.V2, endpoint, new OctetString(community), OctetString.Empty,
                    new ObjectIdentifier(baseOid), results, timeout, 10, WalkMode.WithinSubtree, null, null);
            }
            catch (Exception ex)
            {
                _logger.Debug("Walk failed for {OID} on {IP}: {Error}", baseOid, endpoint.Address, ex.Message);
                throw;
            }
        }, ct);

        return results;
    }

    // =============================================================
    // SNMPv3 Support
    // =============================================================

    private bool _useV3 = false;
    private ISnmpMessage? _v3Report = null; // Engine ID discovery cache
    private string _v3User = string.Empty;
    private string _v3AuthProtocol = string.Empty;
    private string _v3AuthKey = string.Empty;
    private string _v3PrivProtocol = string.Empty;
    private string _v3PrivKey = string.Empty;
    private bool _isRouterFirewall = false;

    /// <summary>
    /// Build privacy+authentication provider from v3 credentials.
    /// </summary>
    private IPrivacyProvider GetV3PrivacyProvider()
    {
        var authProvider = GetV3AuthProvider();

        // A privacy key selects an encrypting provider. Any unlisted protocol name falls back to
        // DES.
        if (!string.IsNullOrEmpty(_v3PrivKey))
        {
            var privPass = new OctetString(_v3PrivKey);
            return _v3PrivProtocol?.ToUpperInvariant() switch
            {
                "AES"    or "AES128" => new AESPrivacyProvider(privPass, authProvider),
                "AES192" => new AES192PrivacyProvider(privPass, authProvider),
                "AES256" => new AES256PrivacyProvider(privPass, authProvider),
                _        => new DESPrivacyProvider(privPass, authProvider),
            };
        }
        else if (authProvider != DefaultAuthenticationProvider.Instance)
        {
            return new DefaultPrivacyProvider(authProvider);
        }

        return new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
    }

    /// <summary>
    /// Build authentication provider from v3 credentials.
    /// </summary>
    private IAuthenticationProvider GetV3AuthProvider()
    {
        if (string.IsNullOrEmpty(_v3AuthKey))
            return DefaultAuthenticationProvider.Instance;

        var authPass = new OctetString(_v3AuthKey);
        // Any unlisted or empty auth protocol name falls back to MD5 whenever an auth key is set.
        return _v3AuthProtocol?.ToUpperInvariant() switch
        {
            "SHA" or "SHA1"  => new SHA1AuthenticationProvider(authPass),
            "SHA256"          => new SHA256AuthenticationProvider(authPass),
            "SHA384"          => new SHA384AuthenticationProvider(authPass),
            "SHA512"          => new SHA512AuthenticationProvider(authPass),
            _                 => new MD5AuthenticationProvider(authPass),
        };
    }

    /// <summary>
    /// SNMPv3 Engine ID discovery — required before ANY v3 request.
    /// Sends a discovery request and caches the report for later requests.
    /// </summary>
    private async Task EnsureV3Discovery(IPEndPoint endpoint, int timeout, CancellationToken ct)
    {
        // The cached report is reused until CollectFromDeviceAsync clears it after each device.
        if (_v3Report != null) return; // Already discovered

        await Task.Run(() =>
        {
            var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
            _v3Report = discovery.GetResponse(timeout, endpoint);
        }, ct);
    }

    /// <summary>
    /// SNMPv3 GET — retries once when the agent answers with a report.
    /// </summary>
    private async Task<IList<Variable>> SnmpGetV3(IPEndPoint endpoint, int timeout, System.Collections.Generic.List<Variable> variables, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            var privacy = GetV3PrivacyProvider();

            // Two attempts allow one resend after a report. A second report in a row ends with an
            // empty result.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var request = new GetRequestMessage(
                    VersionCode.V3,
                    Messenger.NextMessageId,
                    Messenger.NextRequestId,
                    new OctetString(_v3User),
                    variables,
                    privacy,
                    Messenger.MaxMessageSize,
                    _v3Report);

                var response = request.GetResponse(timeout, endpoint);
                var resultVars = response.Pdu().Variables;

                // Single report varbind → Engine ID mismatch or timing, retry with updated report
                if (resultVars.Count == 1 && resultVars[0].Id.ToString() == "1.3.6.1.6.3.15.1.1.2.0")
                {
                    _v3Report = response;
                    continue;
                }

                // Any non-zero error status, such as noSuchName or genErr, yields an empty list.
                // Nothing is thrown.
                if (response.Pdu().ErrorStatus.ToInt32() == 0)
                {
                    _v3Report = response; // Cache for next request
                    return resultVars;
                }
                else
                    return new System.Collections.Generic.List<Variable>();
            }

            return new System.Collections.Generic.List<Variable>();
        }, ct);
    }

    /// <summary>
    /// SNMPv3 walk using GetBulk requests.
    /// </summary>
    private async Task<IList<Variable>> WalkOidV3(IPEndPoint endpoint, int timeout, string baseOid, CancellationToken ct)
    {
        var results = new System.Collections.Generic.List<Variable>();
        var baseObjId = new ObjectIdentifier(baseOid);

        await Task.Run(() =>
        {
            try
            {
                var privacy = GetV3PrivacyProvider();
                var next = baseObjId;
                // This caps the walk at 500 requests. At 10 rows per request that is roughly 5000
                // rows. Larger tables are silently truncated.
                int maxIters = 500;

                for (int iter = 0; iter < maxIters; iter++)
                {
                    // Each request carries the cached report; a report response updates it
                    // and the request is repeated.
                    var reqVars = new System.Collections.Generic.List<Variable>() { new Variable(next) };
                    var request = new GetBulkRequestMessage(
                        VersionCode.V3,
                        Messenger.NextMessageId,
                        Messenger.NextRequestId,
                        new OctetString(_v3User),
                        0, 10,
                        reqVars,
                        privacy,
                        Messenger.MaxMessageSize,
                        _v3Report);

                    var response = request.GetResponse(timeout, endpoint);

                    var respVars = response.Pdu().Variables;

                    // Single report varbind → Engine ID mismatch or timing, retry with updated report
                    if (respVars.Count == 1 && respVars[0].Id.ToString() == "1.3.6.1.6.3.15.1.1.2.0")
                    {
                        _v3Report = response; // Update with real Engine ID from report response
                        // A report also consumes an iteration, so repeated reports eventually hit
                        // the 500 limit rather than looping forever.
                        continue;
                    }

                    _v3Report = response; // Cache for next request

                    if (respVars.Count == 0) break;

                    bool done = false;
                    foreach (var v in respVars)
                    {
                        // The walk stops at the first row outside the subtree or at end-of-MIB.
                        // Rows after it in the same response are discarded.
                        if (!v.Id.ToString().StartsWith(baseOid + ".")) { done = true; break; }
                        if (v.Data.TypeCode == SnmpType.EndOfMibView) { done = true; break; }
                        results.Add(v);
                    }
                    if (done) break;
                    // The next request resumes after the last returned OID, not after the last OID
                    // that was kept.
                    next = respVars.Last().Id;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("V3 Walk failed for {OID} on {IP}: {Error}", baseOid, endpoint.Address, ex.Message);
                throw;
            }
        }, ct);

        return results;
    }

    // ── Value extraction helpers ───────────────────────────────────

    private static int GetIntValue(
        System.Collections.Generic.Dictionary<int, ISnmpData> data, int index)
    {
        // Missing or non-numeric values read as 0. Callers cannot tell "absent" from a real 0.
        return data.TryGetValue(index, out var val) && int.TryParse(val.ToString(), out var result) ? result : 0;
    }

    private static long GetLongValue(
        System.Collections.Generic.Dictionary<int, ISnmpData> data, int index)
    {
        // Values too large for long, or non-numeric, read as 0.
        return data.TryGetValue(index, out var val) && long.TryParse(val.ToString(), out var result) ? result : 0;
    }

    private static string GetStringValue(
        System.Collections.Generic.Dictionary<int, ISnmpData> data, int index)
    {
        return data.TryGetValue(index, out var val) ? val.ToString() ?? string.Empty : string.Empty;
    }

    // ── Physical port counting ─────────────────────────────────────

    /// <summary>
    /// Mark ports as physical or non-physical based on switch model knowledge.
    ///
    /// Strategy (in priority order):
    /// 1. Known chassis model (8212, 8206, 5400...) — all ports marked physical
    /// 2. Slot-prefixed port names (A1-A12, B1-B16) — definitive chassis indicator, all ports physical
    /// 3. SwitchModelDatabase lookup — mark first N as physical, rest not
    /// 4. Fallback: trust ifType filter already applied in BuildPortList
    /// </summary>
    private void MarkPhysicalPorts(SwitchPortSnapshot snapshot)
    {
        // Build a model string combining model + sysDescr for lookup
        var modelLower = (snapshot.Model ?? "").ToLowerInvariant()
            + " " + (snapshot.SysDescr ?? "").ToLowerInvariant();

        // ── Step 1: Known chassis model ───
        var chassisModels = new[]
        {
            "8212", "8206", "8200", "5412", "5406", "5400",
            "e8200", "e5400", "4208", "4204",
        };

        if (chassisModels.Any(m => modelLower.Contains(m)))
        {
            _logger.Information("Chassis switch detected ({Model}) — skipping MarkPhysicalPorts, all {Count} ports marked physical",
                snapshot.Model, snapshot.Ports.Count);
            foreach (var p in snapshot.Ports) p.IsPhysical = true;
            return;
        }

        // ── Step 2: Check for chassis via slot-prefixed port names ──────
        // If 50%+ of ports are named like "A1", "A2", "B1"..., it's a chassis
        var slotPorts = snapshot.Ports.Count(p => Regex.IsMatch(p.PortName ?? "", @"^[A-Z]\d+$", RegexOptions.IgnoreCase));
        if (slotPorts > snapshot.Ports.Count * 0.5)
        {
            _logger.Information("Chassis detected by port naming ({SlotPorts}/{Total} slot-prefixed) — all ports marked physical",
                slotPorts, snapshot.Ports.Count);
            foreach (var p in snapshot.Ports) p.IsPhysical = true;
            return;
        }

        // ── Step 3: Database-driven lookup for known models ─────────────
        var model = SwitchModelDatabase.Lookup(snapshot.Model, snapshot.SysDescr);

        int expectedPhysical;
        if (model != null)
        {
            expectedPhysical = model.TotalPorts;
            _logger.Information("SwitchModelDB matched: {Pattern} → {Vendor} {Series}, expected {Total} ports ({Copper} copper + {Sfp} SFP)",
                model.Pattern, model.Vendor, model.Series, model.TotalPorts, model.CopperPorts, model.SfpPorts);
        }
        else
        {
            // Fallback: regex port count parser
            expectedPhysical = SwitchModelDatabase.GetExpectedPortCount(snapshot.Model, snapshot.SysDescr);
            if (expectedPhysical > 0)
                _logger.Debug("SwitchModelDB: no exact match for '{Model}', regex parsed {Expected} ports",
                    snapshot.Model, expectedPhysical);
        }

        // Ports are only trimmed when SNMP reports more than the model expects. Fewer or equal
        // means all are kept.
        if (expectedPhysical <= 0 || snapshot.Ports.Count <= expectedPhysical)
        {
            // No DB match or port count already fits — mark all as physical
            foreach (var p in snapshot.Ports) p.IsPhysical = true;
            return;
        }

        // Mark the known number of ports as physical, renumber sequentially
        int marked = 0;
        // The first N ports by current number stay physical. This assumes extra ports sort after
        // the real ones.
        foreach (var p in snapshot.Ports.OrderBy(p => p.PortNumber))
        {
            p.IsPhysical = marked < expectedPhysical;
            marked++;
        }

        // Re-number physical ports sequentially
        int physNum = 1;
        // Physical ports were already the lowest numbers, so this renumbering keeps them 1..N.
        // Non-physical ports keep their old numbers.
        foreach (var p in snapshot.Ports.Where(p => p.IsPhysical).OrderBy(p => p.PortNumber))
        {
            p.PortNumber = physNum++;
        }

        _logger.Information("MarkPhysicalPorts: model expects {Expected} ports, SNMP reported {Actual}, marked {Excess} as non-physical",
            expectedPhysical, snapshot.Ports.Count, snapshot.Ports.Count - expectedPhysical);
    }

    /// <summary>
    /// Check if a port name indicates a non-physical (virtual/management/internal) port.
    /// Covers LAG, VLAN, OutOfBand, ManagementPort, Workgroup, InternalPort, Loopback, etc.
    /// </summary>
    private static bool IsNonPhysicalPort(string ifDescr, string ifName)
    {
        var combined = (ifDescr + " " + ifName).ToLowerInvariant();

        // General non-physical mandates
        if (combined.Contains("vlan") || combined.Contains("loopback") || combined.Contains("null") ||
            combined.Contains("tunnel") || combined.Contains("management") || combined.Contains("console") ||
            combined.Contains("stack") || combined.Contains("cpu") || combined.Contains("internal") ||
            combined.Contains("oobm") || combined.Contains("lag") || combined.Contains("trk") ||
            combined.Contains("port-channel") || combined.Contains("bond") ||
            combined.Contains("bridge") || combined.Contains("gretap") || combined.Contains("erspan") ||
            combined.Contains("br.") || combined.Contains("docker") || combined.Contains("veth") ||
            combined.Contains("tap") || combined.Contains("sit0") || combined.Contains("ip6tnl") ||
            combined.Contains("dummy"))
            return true;

        return false;
    }

    /// <summary>
    /// Check if a port is an internal/routing-level interface that should NOT
    /// appear in the "ports" table for router/firewall devices.
    /// These are loopback, null, sit, ip6tnl, dummy — kernel-level constructs not physical ports.
    /// </summary>
    private static bool IsRouterInternalPort(string ifDescr, string ifName)
    {
        var combined = (ifDescr + " " + ifName).ToLowerInvariant();
        return combined.Contains("loopback") ||
               combined.Contains("null0") ||
               combined.Contains("sit0") ||
               combined.Contains("ip6tnl") ||
               combined.Contains("dummy") ||
               combined.Contains("ip6_vti") ||
               combined.Contains("ip_vti");
    }

    /// <summary>
    /// Detect media type based on port description keywords.
    /// QSFP/40G/100G check first — "qsfp" contains "sfp". Then SFP+/10G before SFP,
    /// since "sfp+" contains "sfp" but must map to 10Gig, not 1Gig.
    /// </summary>
    private static PortMediaType DetectMediaType(string ifDescr, string ifName)
    {
        var combined = (ifDescr + " " + ifName).ToLowerInvariant();
        // The order matters. "qsfp" contains "sfp" and "sfp+" contains "sfp", so the wider types
        // are checked first. Note that "10g" also matches "100g", which is why 100G is tested in
        // the line before.
        if (combined.Contains("qsfp") || combined.Contains("40g") || combined.Contains("100g")) return PortMediaType.Qsfp;
        if (combined.Contains("sfp+") || combined.Contains("10g")) return PortMediaType.SfpPlusFiber;
        if (combined.Contains("sfp") || combined.Contains("fiber") || combined.Contains("1000base-x")) return PortMediaType.SfpFiber;
        return PortMediaType.Copper;
    }

    // ── LLDP parsing helpers ───────────────────────────────────────

    /// <summary>
    /// Format LLDP chassis/port ID as a clean identifier.
    /// Returns MAC address for binary MAC encoding, readable string otherwise.
    /// </summary>
    private static string FormatLldpMac(ISnmpData? data)
    {
        if (data == null) return "";

        // LLDP-MIB chassisId/portId is Octet String — preserve MAC addresses
        if (data is OctetString os)
        {
            var bytes = os.GetRaw();
            // Exactly 6 bytes = MAC address encoded in binary (subtype 4)
            if (bytes.Length == 6)
                return string.Join(":", bytes.Select(b => b.ToString("X2")));
            // If non-printable bytes exist, still treat as MAC-like
            if (bytes.Any(b => b < 32 || b > 126))
                return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

        // Fallback: printable string
        return data.ToString() ?? "";
    }

    /// <summary>
    /// Format a generic LLDP field (portId, chassisId, sysName, etc.).
    /// Uses the raw byte contents to detect binary data and format appropriately.
    /// </summary>
    private static string FormatLldpField(ISnmpData? data)
    {
        if (data == null) return "";

        // LLDP-MIB fields are Octet Strings
        if (data is OctetString os)
        {
            var bytes = os.GetRaw();
            if (bytes.Length == 0) return "";

            // Binary field — has non-printable bytes
            if (bytes.Any(b => b < 32 || b > 126))
            {
                // MAC address (6 bytes) — format as hex MAC
                if (bytes.Length == 6)
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));

                // Otherwise hex dump
                return BitConverter.ToString(bytes).Replace("-", ":");
            }
        }

        return data.ToString() ?? "";
    }

    /// <summary>
    /// Parse LLDP-MIB capabilities bitmask into a list of capability names.
    /// </summary>
    private static List<string> ParseLldpCapabilities(ISnmpData? data)
    {
        var caps = new List<string>();
        byte[] bytes;

        if (data is OctetString os)
        {
            bytes = os.GetRaw();
        }
        else
        {
            // ToBytes() returns the BER encoding, strip 2-byte TLV header (tag+length)
            var raw = data!.ToBytes();
            // For non-octet-string data, a 2-byte tag and length header is assumed. Encodings
            // shorter than 4 bytes are used as-is.
            bytes = raw.Length >= 4 ? raw.Skip(2).ToArray() : raw;
        }
        // Fewer than 2 bytes gives an empty list, even though only the first byte is decoded.
        if (bytes.Length < 2) return caps;

        // In the first byte, the most significant bit is "Other" and each lower bit is the next
        // capability. For example, 0x28 means Bridge and Router.
        uint bits = bytes[0];
        if ((bits & (1 << 7)) != 0) caps.Add("Other");
        if ((bits & (1 << 6)) != 0) caps.Add("Repeater");
        if ((bits & (1 << 5)) != 0) caps.Add("Bridge");
        if ((bits & (1 << 4)) != 0) caps.Add("WLAN AP");
        if ((bits & (1 << 3)) != 0) caps.Add("Router");
        if ((bits & (1 << 2)) != 0) caps.Add("Telephone");
        if ((bits & (1 << 1)) != 0) caps.Add("DOCSIS");
        if ((bits & 1) != 0) caps.Add("Station");

        return caps;
    }

    /// <summary>
    /// Classify a connected device based on LLDP capabilities.
    /// </summary>
    private static ConnectedDeviceType ClassifyFromCapabilities(List<string> caps, string sysDesc)
    {
        // The order sets priority. A device advertising both Telephone and Bridge is classed as a
        // phone, and Router outranks Bridge.
        if (caps.Contains("Telephone")) return ConnectedDeviceType.Phone;
        if (caps.Contains("WLAN AP")) return ConnectedDeviceType.AccessPoint;
        if (caps.Contains("Router")) return ConnectedDeviceType.Router;
        if (caps.Contains("Bridge")) return ConnectedDeviceType.Switch;

        // Station-only (endpoint) — decide based on sysDescr
        if (caps.Contains("Station"))
        {
            var desc = sysDesc.ToLowerInvariant();
            if (desc.Contains("server") || desc.Contains("linux"))
                return ConnectedDeviceType.Server;
            return ConnectedDeviceType.Workstation;
        }

        return ClassifyFromDescription(sysDesc, "");
    }

    /// <summary>
    /// Classify device type from LLDP sysDescr string.
    /// </summary>
    private static ConnectedDeviceType ClassifyFromDescription(string sysDesc, string sysName)
    {
        // Matching is by substring, so the order of these blocks sets priority. Short tokens such
        // as "sip", "cp-", "eap", "ups", "ilo" and "g4" can match inside unrelated words.
        var combined = (sysDesc + " " + sysName).ToLowerInvariant();

        // VoIP phones — Polycom, Cisco IP Phone, Yealink, Avaya
        if (combined.Contains("phone") || combined.Contains("sip") || combined.Contains("polycom") ||
            combined.Contains("yealink") || combined.Contains("grandstream") || combined.Contains("avaya") ||
            combined.Contains("mitel") || combined.Contains("fanvil") || combined.Contains("snom") ||
            combined.Contains("cisco ip phone") || combined.Contains("cp-") || combined.Contains("voip"))
            return ConnectedDeviceType.Phone;

        // Access points — UniFi, Meraki, HP Aruba, TP-Link EAP, Netgear ProSafe,
        // Netgear Orbi, SonicWall, D-Link DAP, Ruckus, Linksys, Buffalo, Asus
        // Must check BEFORE the generic switch match so "Meraki MR" → AP, not switch
        if (combined.Contains("access point") || combined.Contains("wireless") ||
            combined.Contains("aironet") || combined.Contains("air-cap") ||
            combined.Contains("unifi") || combined.Contains("uap-") || combined.Contains("u6-") ||
            combined.Contains("nanostation") || combined.Contains("instant on") || combined.Contains("instant-on") ||
            combined.Contains("instantap") || combined.Contains("iap-") || combined.Contains("aruba ap") ||
            combined.Contains("arubaos") || combined.Contains("ruckus") || combined.Contains("zoneflex") ||
            combined.Contains("unleashed") || combined.Contains("meraki mr") || combined.Contains("meraki ap") ||
            combined.Contains("802.11") || combined.Contains("wifi") ||
            combined.Contains("eap") || combined.Contains("tp-link eap") ||
            combined.Contains("engenius") || combined.Contains("cambium") || combined.Contains("fortap") ||
            combined.Contains("forti ap") || combined.Contains("wlan"))
            return ConnectedDeviceType.AccessPoint;

        // Switches — Cisco, HP ProCurve/Aruba, Dell, Netgear ProSafe switch, Ubiquiti switch, Brocade
        if (combined.Contains("switch") || combined.Contains("catalyst") ||
            combined.Contains("procurve") || combined.Contains("aruba instant on 19") ||
            combined.Contains("nexus") || combined.Contains("ex2") ||
            combined.Contains("ex3") || combined.Contains("ex4") || combined.Contains("icx") ||
            combined.Contains("dell n1") || combined.Contains("powerswitch") || combined.Contains("usw-"))
            return ConnectedDeviceType.Switch;

        // Endpoint Firewall/Router — pfSense, FortiGate, Juniper SRX, MikroTik, OpenWrt, Sophos
        if (combined.Contains("router") || combined.Contains("firewall") ||
            combined.Contains("fortigate") || combined.Contains("pfsense") || combined.Contains("opnsense") ||
            combined.Contains("untangle") || combined.Contains("sophos") || combined.Contains("palo alto") ||
            combined.Contains("srx") || combined.Contains("edgerouter") ||
            combined.Contains("mikrotik") || combined.Contains("routeros") ||
            combined.Contains("udm") || combined.Contains("usg"))
            return ConnectedDeviceType.Router;

        // Printers — HP LaserJet / Officejet, Brother, Canon, HP AIO, Xerox, Lexmark
        if (combined.Contains("printer") || combined.Contains("mfp") ||
            combined.Contains("laserjet") || combined.Contains("officejet") ||
            combined.Contains("brother") || combined.Contains("canon") ||
            combined.Contains("xerox") || combined.Contains("lexmark") ||
            combined.Contains("ricoh") || combined.Contains("epson") ||
            combined.Contains("kyocera"))
            return ConnectedDeviceType.Printer;

        // Cameras — Hikvision, Dahua, Axis, Reolink, Amcrest, Lorex, Ubiquiti G3/G4
        if (combined.Contains("camera") || combined.Contains("hikvision") ||
            combined.Contains("dahua") || combined.Contains("axis") ||
            combined.Contains("reolink") || combined.Contains("amcrest") ||
            combined.Contains("nvr") || combined.Contains("ipcam") ||
            combined.Contains("unifi protect") || combined.Contains("g4") || combined.Contains("vivotek"))
            return ConnectedDeviceType.Camera;

        // UPS — APC, CyberPower, Eaton, Tripp Lite, Liebert
        if (combined.Contains("ups") || combined.Contains("apc") ||
            combined.Contains("cyberpower") || combined.Contains("eaton") ||
            combined.Contains("tripp lite") || combined.Contains("liebert"))
            return ConnectedDeviceType.Ups;

        // Servers — VMware, Dell PowerEdge, HP ProLiant, Supermicro
        if (combined.Contains("server") || combined.Contains("esxi") ||
            combined.Contains("vmware") || combined.Contains("hyper-v") ||
            combined.Contains("proxmox") || combined.Contains("idrac") ||
            combined.Contains("ilo") || combined.Contains("ipmi"))
            return ConnectedDeviceType.Server;

        // Workstations — Windows, macOS desktops/laptops
        if (combined.Contains("windows") || combined.Contains("macos") || combined.Contains("mac os"))
            return ConnectedDeviceType.Workstation;

        return ConnectedDeviceType.Unknown;
    }

    /// <summary>
    /// Derive vendor name from sysDescr for LLDP-only discovered devices.
    /// </summary>
    private static string DeriveVendor(string sysDesc)
    {
        // The first matching keyword wins. An unmatched description returns an empty string, not
        // null.
        var desc = sysDesc.ToLowerInvariant();
        if (desc.Contains("cisco")) return "Cisco";
        if (desc.Contains("aruba") || desc.Contains("procurve")) return "HPE/Aruba";
        if (desc.Contains("ubiquiti") || desc.Contains("unifi")) return "Ubiquiti";
        if (desc.Contains("juniper")) return "Juniper";
        if (desc.Contains("meraki")) return "Meraki";
        if (desc.Contains("fortinet")) return "Fortinet";
        if (desc.Contains("polycom")) return "Polycom";
        if (desc.Contains("yealink")) return "Yealink";
        if (desc.Contains("microsoft") || desc.Contains("windows")) return "Microsoft";
        if (desc.Contains("linux")) return "Linux";
        return string.Empty;
    }
}
