/*
 * Finds devices on a subnet in two stages: ping discovery first lists the live hosts, then each
 * live host is probed over SNMP v2c, trying each configured community in turn. Probes run in
 * parallel, bounded by a semaphore sized from MaxConcurrentScans, and their results collect in a
 * concurrent bag. A host that answers SNMP is returned as a new record carrying the ping-stage
 * fields; one that doesn't is returned as the ping record itself. Device type and vendor are
 * inferred from the sysObjectID enterprise prefix and keywords in the lowercased sysDescr. Two
 * separate queries read five system-group values into a name-keyed dictionary, one over v2c and
 * one over v3.
 */
using System.Collections.Concurrent;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ValbeNia.Core.Configuration;
using ValbeNia.Core.Interfaces;
using ValbeNia.Core.Models;
using Serilog;

namespace ValbeNia.Discovery;

/// <summary>
/// SNMP-based network device discovery
/// </summary>
public class SnmpDiscovery : INetworkDiscovery
{
    /// <summary>
    /// Supplies the concurrency limit and the community list, and is passed on to the ping stage.
    /// </summary>
    private readonly DiscoverySettings _discoverySettings;
    /// <summary>
    /// Only TimeoutMs is read, by the two system-info queries; ProbeSnmpAsync uses its own fixed
    /// timeout instead.
    /// </summary>
    private readonly SnmpSettings _snmpSettings;
    private readonly ILogger _logger;

    // Standard SNMP OIDs
    private static readonly ObjectIdentifier OidSysDescr = new("1.3.6.1.2.1.1.1.0");      // System Description
    private static readonly ObjectIdentifier OidSysObjectId = new("1.3.6.1.2.1.1.2.0");   // System Object ID
    private static readonly ObjectIdentifier OidSysName = new("1.3.6.1.2.1.1.5.0");       // System Name
    /// <summary>
    /// Location and contact are requested only by the system-info queries; the discovery probe asks
    /// for the first three values only.
    /// </summary>
    private static readonly ObjectIdentifier OidSysLocation = new("1.3.6.1.2.1.1.6.0");   // System Location
    private static readonly ObjectIdentifier OidSysContact = new("1.3.6.1.2.1.1.4.0");    // System Contact

    public string MethodName => "SNMPDiscovery";

    public SnmpDiscovery(
        DiscoverySettings discoverySettings,
        SnmpSettings snmpSettings,
        ILogger? logger = null)
    {
        _discoverySettings = discoverySettings;
        _snmpSettings = snmpSettings;
        // A null logger falls back to the global Serilog logger.
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Every live host from the ping stage that gets scheduled ends up in the result, either
    /// SNMP-enriched or as its ping record. Cancellation stops scheduling new hosts, and a
    /// cancellation during the semaphore wait throws out of this method.
    /// </summary>
    public async Task<IEnumerable<DiscoveredDevice>> DiscoverAsync(
        string subnet,
        CancellationToken cancellationToken = default)
    {
        // A ConcurrentBag is used because probe tasks add to it in parallel, so the result order
        // is not the host order.
        var discovered = new ConcurrentBag<DiscoveredDevice>();
        
        _logger.Information("Starting SNMP discovery on {Subnet}", subnet);

        // First, run ping discovery to find live hosts
        var pingDiscovery = new PingDiscovery(_discoverySettings, _logger);
        // Only hosts returned by the ping stage are probed for SNMP.
        var liveHosts = await pingDiscovery.DiscoverAsync(subnet, cancellationToken);

        // Then probe each live host for SNMP
        var semaphore = new SemaphoreSlim(_discoverySettings.MaxConcurrentScans);
        // Tracks every scheduled probe so all of them can be awaited before counting.
        var tasks = new List<Task>();

        foreach (var host in liveHosts)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // The slot is taken before the task starts, so the loop itself waits once
            // MaxConcurrentScans probes are in flight. For example, with a limit of 10, the 11th
            // host waits until a probe releases its slot.
            await semaphore.WaitAsync(cancellationToken);

            // Each iteration captures its own host variable, so every task works on a distinct
            // record.
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    // Try SNMP discovery on this host
                    var snmpResult = await ProbeSnmpAsync(host.IpAddress, cancellationToken);
                    // Null means no community answered. A non-null result is a fresh object, so
                    // the ping-stage fields are copied onto it rather than lost.
                    if (snmpResult != null)
                    {
                        // Merge ping result with SNMP result
                        snmpResult.RespondsToPing = host.RespondsToPing;
                        snmpResult.PingLatencyMs = host.PingLatencyMs;
                        snmpResult.Hostname = host.Hostname;
                        snmpResult.MacAddress = host.MacAddress;
                        // The ping stage's vendor (MAC OUI) wins; without one the SNMP vendor stays.
                        if (!string.IsNullOrEmpty(host.Vendor))
                            snmpResult.Vendor = host.Vendor;
                        
                        // The bag is safe for concurrent Add, so no extra locking is needed here.
                        discovered.Add(snmpResult);
                    }
                    else
                    {
                        // Still add the device even without SNMP
                        host.RespondsToSnmp = false;
                        // The ping record itself is reused, with RespondsToSnmp set to false.
                        discovered.Add(host);
                    }
                }
                finally
                {
                    // Releasing in finally keeps the slot count intact even when a probe throws.
                    semaphore.Release();
                }
            }, cancellationToken));
        }

        // Any exception thrown inside a probe task comes out here.
        await Task.WhenAll(tasks);

        // Only records built by ProbeSnmpAsync have RespondsToSnmp set to true, so this counts the
        // SNMP responders.
        var snmpCount = discovered.Count(d => d.RespondsToSnmp);
        _logger.Information(
            "SNMP discovery complete. {SnmpCount}/{Total} devices respond to SNMP",
            snmpCount, discovered.Count);

        // The bag is returned directly as the enumerable.
        return discovered;
    }

    /// <summary>
    /// Probe a single IP for SNMP response and get system info
    /// </summary>
    public async Task<DiscoveredDevice?> ProbeSnmpAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        // Communities are tried in order, and the first one that returns at least one variable
        // wins. An empty community list returns null without sending anything.
        foreach (var community in _discoverySettings.SnmpCommunities)
        {
            try
            {
                // A malformed address makes IPAddress.Parse throw. The outer catch logs this, and
                // the same failure repeats for each community.
                var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
                // This timeout is fixed per attempt, so a silent host costs about two seconds
                // times the number of communities.
                var timeout = 2000; // 2 second timeout per probe

                // Get system info
                var result = await Task.Run(() =>
                {
                    try
                    {
                        var variables = new List<Variable>
                        {
                            new(OidSysDescr),
                            new(OidSysObjectId),
                            new(OidSysName)
                        };

                        // Messenger.Get blocks, so it runs on the thread pool. Any error or
                        // timeout becomes null, and the loop moves on to the next community
                        // without logging.
                        return Messenger.Get(
                            VersionCode.V2,
                            endpoint,
                            new OctetString(community),
                            variables,
                            timeout);
                    }
                    catch
                    {
                        return null;
                    }
                }, cancellationToken);

                // A response with no variables counts as no answer.
                if (result != null && result.Count > 0)
                {
                    // Marked Combined because the record later merges SNMP data with the ping
                    // stage's data.
                    var device = new DiscoveredDevice
                    {
                        IpAddress = ipAddress,
                        RespondsToSnmp = true,
                        DiscoveryMethod = DiscoveryMethod.Combined,
                        DiscoveredAt = DateTime.UtcNow
                    };

                    foreach (var variable in result)
                    {
                        var oid = variable.Id.ToString();
                        // Each value is kept as its text form, and a null text becomes empty.
                        var value = variable.Data.ToString() ?? "";

                        // OIDs are compared as dotted strings, and any OID that isn't recognised
                        // is ignored.
                        if (oid == OidSysDescr.ToString())
                            device.SnmpSysDescr = value;
                        else if (oid == OidSysObjectId.ToString())
                            device.SnmpSysObjectId = value;
                        else if (oid == OidSysName.ToString())
                            device.SnmpSysName = value;
                    }

                    // Detect device type from sysDescr and sysObjectID
                    device.DeviceType = DetectDeviceType(device);
                    
                    // The vendor is only filled in when it is null or empty. DiscoverAsync later
                    // replaces it with the ping-stage vendor whenever that one is non-empty.
                    if (string.IsNullOrEmpty(device.Vendor))
                    {
                        device.Vendor = DetectVendorFromSnmp(device);
                    }

                    _logger.Debug(
                        "SNMP discovered: {IP} - {Name} ({Type})",
                        ipAddress, device.SnmpSysName, device.DeviceType);

                    return device;
                }
            }
            catch (Exception ex)
            {
                // This catches faults outside the inner lambda, such as address parsing. The
                // failure is logged at Debug level and the next community is tried.
                _logger.Debug("SNMP probe failed for {IP}: {Error}", ipAddress, ex.Message);
            }
        }

        // Reached when every community failed or returned nothing.
        return null;
    }

    /// <summary>
    /// Query specific SNMP OIDs for device info
    /// </summary>
    public async Task<Dictionary<string, string>> GetSystemInfoAsync(
        string ipAddress, 
        string community,
        CancellationToken cancellationToken = default)
    {
        // Only OIDs that came back get a key, so callers must expect missing entries and an empty
        // dictionary on failure.
        var info = new Dictionary<string, string>();

        try
        {
            // SNMP agents are queried on UDP port 161.
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            
            var result = await Task.Run(() =>
            {
                try
                {
                    var variables = new List<Variable>
                    {
                        new(OidSysDescr),
                        new(OidSysObjectId),
                        new(OidSysName),
                        new(OidSysLocation),
                        new(OidSysContact)
                    };

                    // Uses a single community with the configured timeout and no retries.
                    return Messenger.Get(
                        VersionCode.V2,
                        endpoint,
                        new OctetString(community),
                        variables,
                        _snmpSettings.TimeoutMs);
                }
                catch
                {
                    // An inner failure becomes null and is not logged, so the caller just sees an
                    // empty dictionary.
                    return null;
                }
            }, cancellationToken);

            // There is no count check here; an empty response simply leaves the dictionary empty.
            if (result != null)
            {
                foreach (var variable in result)
                {
                    var oid = variable.Id.ToString();
                    var value = variable.Data.ToString() ?? "";

                    // Keys use the standard MIB names, so a response carrying sysName yields
                    // info["sysName"].
                    if (oid == OidSysDescr.ToString())
                        info["sysDescr"] = value;
                    else if (oid == OidSysObjectId.ToString())
                        info["sysObjectID"] = value;
                    else if (oid == OidSysName.ToString())
                        info["sysName"] = value;
                    else if (oid == OidSysLocation.ToString())
                        info["sysLocation"] = value;
                    else if (oid == OidSysContact.ToString())
                        info["sysContact"] = value;
                }
            }
        }
        catch (Exception ex)
        {
            // Only faults outside the lambda reach this log, such as a bad address. Whatever has
            // been collected so far is still returned.
            _logger.Error(ex, "Failed to get SNMP system info from {IP}", ipAddress);
        }

        return info;
    }

    /// <summary>
    /// Query SNMP OIDs for device info using SNMPv3 with the specified credentials.
    /// </summary>
    public async Task<Dictionary<string, string>> GetSystemInfoV3Async(
        string ipAddress,
        string username,
        string authProtocol,
        string authKey,
        string privProtocol,
        string privKey,
        string securityLevel,
        CancellationToken cancellationToken = default)
    {
        // Returns the same key set and the same empty-on-failure result as the v2c query.
        var info = new Dictionary<string, string>();

        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);

            var result = await Task.Run(() =>
            {
                // The auth protocol is matched case-insensitively, so "sha256" selects SHA-256. A
                // null or unrecognised protocol falls back to MD5, and a null key becomes an empty
                // string.
                try
                {
                    // Build authentication provider based on protocol
                    IAuthenticationProvider authProvider = authProtocol?.ToUpperInvariant() switch
                    {
                        "MD5" => new MD5AuthenticationProvider(new OctetString(authKey ?? "")),
                        "SHA" => new SHA1AuthenticationProvider(new OctetString(authKey ?? "")),
                        "SHA256" => new SHA256AuthenticationProvider(new OctetString(authKey ?? "")),
                        "SHA384" => new SHA384AuthenticationProvider(new OctetString(authKey ?? "")),
                        "SHA512" => new SHA512AuthenticationProvider(new OctetString(authKey ?? "")),
                        _ => new MD5AuthenticationProvider(new OctetString(authKey ?? ""))
                    };

                    // Build privacy provider based on protocol and security level
                    IPrivacyProvider privProvider;
                    // Privacy is used only when the level is exactly "authPriv" and a privacy key
                    // is present. An authPriv request with an empty key drops to the auth-only
                    // branch, as does any level string other than the two named here.
                    if (securityLevel == "authPriv" && !string.IsNullOrEmpty(privKey))
                    {
                        // A null or unrecognised privacy protocol falls back to 128-bit AES, and
                        // "AES" and "AES128" are treated the same.
                        privProvider = privProtocol?.ToUpperInvariant() switch
                        {
                            "DES" => new DESPrivacyProvider(new OctetString(privKey), authProvider),
                            "AES" or "AES128" => new AESPrivacyProvider(new OctetString(privKey), authProvider),
                            "AES192" => new AES192PrivacyProvider(new OctetString(privKey), authProvider),
                            "AES256" => new AES256PrivacyProvider(new OctetString(privKey), authProvider),
                            _ => new AESPrivacyProvider(new OctetString(privKey), authProvider)
                        };
                    }
                    else if (securityLevel == "noAuthNoPriv")
                    {
                        // At this level the supplied auth protocol and key are ignored entirely.
                        privProvider = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
                    }
                    else
                    {
                        // authNoPriv — use default privacy (no encryption)
                        privProvider = new DefaultPrivacyProvider(authProvider);
                    }

                    // Get engine ID via discovery
                    var discoveryRequest = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
                    // The discovery report carries the agent's engine ID and timing, which the
                    // first real request is built against.
                    ISnmpMessage report = discoveryRequest.GetResponse(_snmpSettings.TimeoutMs, endpoint);

                    var variables = new List<Variable>
                    {
                        new(OidSysDescr),
                        new(OidSysObjectId),
                        new(OidSysName),
                        new(OidSysLocation),
                        new(OidSysContact)
                    };

                    // SNMPv3 requires time synchronization before the real request.
                    // First request fails with usmStatsNotInTimeWindows but establishes
                    // authoritative time, then retry succeeds.
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        // At most two requests are sent. Each gets new message and request IDs and
                        // uses the latest report for its engine parameters.
                        var getRequest = new GetRequestMessage(
                            VersionCode.V3,
                            Messenger.NextMessageId,
                            Messenger.NextRequestId,
                            new OctetString(username ?? ""),
                            variables,
                            privProvider,
                            Messenger.MaxMessageSize,
                            report);

                        // This blocks for up to TimeoutMs. A timeout or an authentication failure
                        // throws into the catch below.
                        var response = getRequest.GetResponse(_snmpSettings.TimeoutMs, endpoint);
                        // Variables are read from the response PDU. In a report PDU they hold the
                        // error counter instead of the requested values.
                        var errorVars = response.Pdu().Variables;

                        // Check if this is a time-sync response (usmStatsNotInTimeWindows)
                        if (errorVars.Count == 1 && errorVars[0].Id.ToString() == "1.3.6.1.6.3.15.1.1.2.0")
                        {
                            // The attempt number is logged as one-based, so the first time-sync
                            // reply logs attempt 1.
                            _logger.Debug("SNMPv3 time sync for {IP}, retrying (attempt {Attempt})", ipAddress, attempt + 1);
                            // The next request is built on this report so that it carries the
                            // agent's current engine time.
                            report = response;
                            continue;
                        }

                        // Any non-zero error status discards the whole response, which leaves the
                        // dictionary empty.
                        if (response.Pdu().ErrorStatus.ToInt32() != 0)
                            return null;

                        // Copies the returned bindings into a list for the mapping step that
                        // follows.
                        return errorVars.ToList();
                    }

                    // Reached only when both attempts came back as time-sync reports.
                    return null;
                }
                catch (Exception ex)
                {
                    // All v3 failures, including wrong credentials and timeouts, end here. The
                    // outer Error log only sees faults outside this lambda, such as a bad address.
                    _logger.Warning("SNMPv3 query to {IP} failed: {Error}", ipAddress, ex.Message);
                    return null;
                }
            }, cancellationToken);

            // The values map to the same keys as in the v2c query.
            if (result != null)
            {
                foreach (var variable in result)
                {
                    var oid = variable.Id.ToString();
                    var value = variable.Data.ToString() ?? "";

                    if (oid == OidSysDescr.ToString())
                        info["sysDescr"] = value;
                    else if (oid == OidSysObjectId.ToString())
                        info["sysObjectID"] = value;
                    else if (oid == OidSysName.ToString())
                        info["sysName"] = value;
                    else if (oid == OidSysLocation.ToString())
                        info["sysLocation"] = value;
                    else if (oid == OidSysContact.ToString())
                        info["sysContact"] = value;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged at Error level because only faults outside the protocol exchange, such as a
            // bad address, get this far.
            _logger.Error(ex, "Failed to get SNMP v3 system info from {IP}", ipAddress);
        }

        return info;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: enterprise prefixes first, then
    /// generic description keywords. A vendor branch whose keywords don't match falls through to
    /// the later checks. For example, prefix "1.3.6.1.4.1.9." with descr "Catalyst L3 Switch"
    /// returns Switch from the first test.
    /// </summary>
    private static DeviceType DetectDeviceType(DiscoveredDevice device)
    {
        // The description is lowercased so keyword tests ignore case, while the object ID is
        // compared exactly as received.
        var descr = device.SnmpSysDescr.ToLowerInvariant();
        var objectId = device.SnmpSysObjectId;

        // Cisco devices (1.3.6.1.4.1.9.*)
        if (objectId.StartsWith("1.3.6.1.4.1.9."))
        {
            // Switch is tested before router, so a description containing both words gives Switch.
            if (descr.Contains("switch") || descr.Contains("catalyst"))
                return DeviceType.Switch;
            if (descr.Contains("router") || descr.Contains("isr"))
                return DeviceType.Router;
            if (descr.Contains("asa") || descr.Contains("firewall"))
                return DeviceType.Firewall;
            if (descr.Contains("wireless") || descr.Contains("aironet") || descr.Contains("air-") || descr.Contains("802.11"))
                return DeviceType.AccessPoint;
        }

        // Meraki devices (1.3.6.1.4.1.29671.*)
        if (objectId.StartsWith("1.3.6.1.4.1.29671."))
        {
            // These are plain substring tests, so "mr" or "ms" can match inside longer words. This
            // branch always returns, with AccessPoint as its default.
            if (descr.Contains("mr") || descr.Contains("wireless") || descr.Contains("access point"))
                return DeviceType.AccessPoint;
            if (descr.Contains("ms") || descr.Contains("switch"))
                return DeviceType.Switch;
            if (descr.Contains("mx") || descr.Contains("security appliance"))
                return DeviceType.Firewall;
            // Meraki devices (ObjectID 29671) are almost always APs by SNMP.
            // Default to WirelessAP for devices the TCP port scan didn't classify.
            return DeviceType.AccessPoint;
        }

        // Aruba/HPE devices (1.3.6.1.4.1.11.* or 1.3.6.1.4.1.47196.*)
        if (objectId.StartsWith("1.3.6.1.4.1.25506.") || objectId.StartsWith("1.3.6.1.4.1.11.") ||
            objectId.StartsWith("1.3.6.1.4.1.47196."))
        {
            // && binds tighter than ||, so the last test needs both "arubaos" and "ap" to be
            // present.
            if (descr.Contains("instant on") || descr.Contains("instant-on") ||
                descr.Contains("iap-") || descr.Contains("instantap") ||
                descr.Contains("aruba ap") || descr.Contains("arubaos") && descr.Contains("ap"))
                return DeviceType.AccessPoint;
            if (descr.Contains("wireless") || descr.Contains("802.11"))
                return DeviceType.AccessPoint;
            // With no keyword match, these prefixes continue on to the generic checks below.
            if (descr.Contains("switch") || descr.Contains("procurve") || descr.Contains("aruba-cx"))
                return DeviceType.Switch;
        }

        // Ubiquiti devices (1.3.6.1.4.1.41112.*)
        if (objectId.StartsWith("1.3.6.1.4.1.41112."))
        {
            if (descr.Contains("switch") || descr.Contains("edgeswitch") || descr.Contains("usw"))
                return DeviceType.Switch;
            if (descr.Contains("unifi") || descr.Contains("uap") || descr.Contains("u6") ||
                descr.Contains("nanostation") || descr.Contains("802.11"))
                return DeviceType.AccessPoint;
            if (descr.Contains("router") || descr.Contains("edgerouter") || descr.Contains("udm") ||
                descr.Contains("usg"))
                return DeviceType.Router;
        }

        // Ruckus/CommScope devices (1.3.6.1.4.1.25053.*)
        if (objectId.StartsWith("1.3.6.1.4.1.25053."))
        {
            if (descr.Contains("wireless") || descr.Contains("zoneflex") || descr.Contains("unleashed") ||
                descr.Contains("r310") || descr.Contains("r510") || descr.Contains("r610") ||
                descr.Contains("r710") || descr.Contains("r720") || descr.Contains("t310") ||
                descr.Contains("t610"))
                return DeviceType.AccessPoint;
            if (descr.Contains("switch") || descr.Contains("icx"))
                return DeviceType.Switch;
        }

        // Fortinet devices (1.3.6.1.4.1.12356.*)
        if (objectId.StartsWith("1.3.6.1.4.1.12356."))
        {
            // A Fortinet prefix always resolves here, either to AccessPoint or to Firewall.
            if (descr.Contains("forti ap") || descr.Contains("fortiap"))
                return DeviceType.AccessPoint;
            return DeviceType.Firewall;
        }

        // Net-SNMP (Linux/Unix) (1.3.6.1.4.1.8072.*)
        if (objectId.StartsWith("1.3.6.1.4.1.8072."))
            return DeviceType.Firewall; // Could be any Linux-based device

        // Mitel/Shoretel (1.3.6.1.4.1.1991.*)
        if (objectId.StartsWith("1.3.6.1.4.1.1991."))
            return DeviceType.VoipPhone;

        // Generic detection based on description
        if (descr.Contains("switch")) return DeviceType.Switch;
        // From here on only the description decides. The tests keep the same order, so an
        // unrecognised prefix with "switch router" in its description still gives Switch.
        if (descr.Contains("router")) return DeviceType.Router;
        if (descr.Contains("firewall")) return DeviceType.Firewall;
        // " ap " is padded with spaces so that words such as "apc" don't count as access points;
        // "apc" is tested later for Ups.
        if (descr.Contains("wireless") || descr.Contains("access point") || descr.Contains(" ap ") ||
            descr.Contains("802.11") || descr.Contains("instant on") || descr.Contains("meraki mr") ||
            descr.Contains("aironet") || descr.Contains("iap-") || descr.Contains("aruba ap") ||
            descr.Contains("zoneflex") || descr.Contains("unleashed"))
            return DeviceType.AccessPoint;
        // A Windows description gives Server only when it also contains "server", and Workstation
        // otherwise.
        if (descr.Contains("windows"))
            return descr.Contains("server") ? DeviceType.Server : DeviceType.Workstation;
        if (descr.Contains("linux")) return DeviceType.Server;
        if (descr.Contains("printer") || descr.Contains("mfp")) return DeviceType.Printer;
        // This test runs after the access point test, so an "apc" description reaches it only if
        // nothing earlier matched.
        if (descr.Contains("ups") || descr.Contains("apc") || descr.Contains("eaton")) return DeviceType.Ups;
        if (descr.Contains("nas") || descr.Contains("synology") || descr.Contains("qnap")) return DeviceType.Storage;
        if (descr.Contains("vmware") || descr.Contains("esxi")) return DeviceType.Hypervisor;

        // Returned when neither the prefix nor the description matched anything.
        return DeviceType.Unknown;
    }

    /// <summary>
    /// The enterprise prefix table is checked first, then description keywords; an empty string
    /// means no vendor was found. A "1.3.6.1.4.1.47196." prefix has no entry in the table, so such
    /// devices fall through to the description check.
    /// </summary>
    private static string DetectVendorFromSnmp(DiscoveredDevice device)
    {
        var descr = device.SnmpSysDescr.ToLowerInvariant();
        var objectId = device.SnmpSysObjectId;

        // Check by enterprise OID first
        if (objectId.StartsWith("1.3.6.1.4.1.9.")) return "Cisco";
        // Both prefixes give "HPE", whereas a description match further down gives "HPE/Aruba".
        if (objectId.StartsWith("1.3.6.1.4.1.11.") || objectId.StartsWith("1.3.6.1.4.1.25506.")) return "HPE";
        if (objectId.StartsWith("1.3.6.1.4.1.41112.")) return "Ubiquiti";
        if (objectId.StartsWith("1.3.6.1.4.1.25053.")) return "Ruckus";
        if (objectId.StartsWith("1.3.6.1.4.1.12356.")) return "Fortinet";
        if (objectId.StartsWith("1.3.6.1.4.1.8714.")) return "SonicWall";
        if (objectId.StartsWith("1.3.6.1.4.1.1991.")) return "Mitel";
        if (objectId.StartsWith("1.3.6.1.4.1.29671.")) return "Meraki";
        if (objectId.StartsWith("1.3.6.1.4.1.25461.")) return "Palo Alto";

        // Fallback to description parsing
        if (descr.Contains("cisco")) return "Cisco";
        if (descr.Contains("meraki")) return "Meraki";
        if (descr.Contains("aruba") || descr.Contains("procurve")) return "HPE/Aruba";
        if (descr.Contains("ubiquiti") || descr.Contains("unifi")) return "Ubiquiti";
        if (descr.Contains("ruckus")) return "Ruckus";
        if (descr.Contains("fortinet") || descr.Contains("fortigate")) return "Fortinet";
        if (descr.Contains("sonicwall")) return "SonicWall";
        if (descr.Contains("palo alto")) return "Palo Alto";
        if (descr.Contains("mitel")) return "Mitel";
        // Either keyword gives "Microsoft", so a Windows description maps here as long as nothing
        // earlier matched.
        if (descr.Contains("microsoft") || descr.Contains("windows")) return "Microsoft";
        if (descr.Contains("linux")) return "Linux";

        // An empty result leaves the device's vendor empty.
        return string.Empty;
    }
}
