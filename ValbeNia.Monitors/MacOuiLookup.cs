/*
 * Maps a MAC address to a vendor name and, for some prefixes, a device category, using two fixed
 * in-memory tables keyed by the first three octets. Both public methods reject blank input, reduce
 * the address to an uppercase "XX:XX:XX" prefix through NormalizePrefix, and then look that prefix
 * up. Classify consults only the typed table, so a prefix known only by vendor yields null from
 * it. GetVendor falls back from the typed table to the vendor-only table. The tables are private
 * and static, and nothing here changes them after initialization, so lookups share no changing
 * state.
 */
using ValbeNia.Core.Models;

namespace ValbeNia.Monitors;

/// <summary>
/// MAC OUI (Organizationally Unique Identifier) lookup table for network
/// device classification. Maps the first 3 octets of a MAC address to a
/// vendor name and inferred device type.
///
/// This is a curated subset of the IEEE MAC address registry focused on
/// vendors commonly seen on managed networks: VoIP handsets, security
/// cameras, access points, power equipment, printers, networking, storage,
/// and virtualization hosts.
/// </summary>
public static class MacOuiLookup
{
    /// <summary>
    /// Keys must be written as uppercase-or-lowercase "XX:XX:XX" to match NormalizePrefix output,
    /// and the comparer makes case irrelevant. The initializer uses indexer assignment, so a key
    /// listed twice does not throw; the later line silently replaces the earlier one. Any prefix
    /// added here also wins over the same prefix in VendorOnlyTable for GetVendor.
    /// </summary>
    private static readonly Dictionary<string, (ConnectedDeviceType Type, string Vendor)> OuiTable =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // VoIP Phones
            ["00:04:F2"] = (ConnectedDeviceType.Phone, "Polycom"),
            ["64:16:7F"] = (ConnectedDeviceType.Phone, "Polycom"),
            ["80:5E:C0"] = (ConnectedDeviceType.Phone, "Yealink"),
            ["80:5E:C1"] = (ConnectedDeviceType.Phone, "Yealink"),
            ["00:1C:D4"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["FC:5B:39"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["08:CC:68"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["68:99:CD"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["50:3D:E5"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["A4:18:75"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["B0:FA:EB"] = (ConnectedDeviceType.Phone, "Cisco"),
            ["00:0B:82"] = (ConnectedDeviceType.Phone, "Grandstream"),
            ["C0:74:AD"] = (ConnectedDeviceType.Phone, "Grandstream"),
            ["00:04:0D"] = (ConnectedDeviceType.Phone, "Avaya"),
            ["70:38:EE"] = (ConnectedDeviceType.Phone, "Avaya"),
            ["FC:83:99"] = (ConnectedDeviceType.Phone, "Avaya"),
            ["08:00:0F"] = (ConnectedDeviceType.Phone, "Mitel"),
            ["00:04:13"] = (ConnectedDeviceType.Phone, "SNOM"),
            ["0C:38:3E"] = (ConnectedDeviceType.Phone, "Fanvil"),
            ["24:5E:BE"] = (ConnectedDeviceType.Phone, "Yealink"),
            ["9C:AD:EF"] = (ConnectedDeviceType.Phone, "Obihai"),

            // Security Cameras / NVR / DVR
            ["C0:56:E3"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["44:19:B6"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["BC:AD:28"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["28:57:BE"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["A4:CF:12"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["54:C4:15"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["68:E2:09"] = (ConnectedDeviceType.Camera, "Hikvision"),
            ["3C:EF:8C"] = (ConnectedDeviceType.Camera, "Dahua"),
            ["D4:43:0E"] = (ConnectedDeviceType.Camera, "Dahua"),
            ["A0:BD:1D"] = (ConnectedDeviceType.Camera, "Dahua"),
            ["00:40:8C"] = (ConnectedDeviceType.Camera, "Axis"),
            ["AC:CC:8E"] = (ConnectedDeviceType.Camera, "Axis"),
            ["B8:A4:4F"] = (ConnectedDeviceType.Camera, "Axis"),
            ["9C:8E:CD"] = (ConnectedDeviceType.Camera, "Amcrest"),
            ["EC:71:DB"] = (ConnectedDeviceType.Camera, "Reolink"),
            ["00:02:D1"] = (ConnectedDeviceType.Camera, "Vivotek"),
            ["00:09:18"] = (ConnectedDeviceType.Camera, "Hanwha"),
            ["00:16:6C"] = (ConnectedDeviceType.Camera, "Samsung Techwin"),
            ["24:5A:4C"] = (ConnectedDeviceType.Camera, "Ubiquiti"),
            ["C4:F1:D1"] = (ConnectedDeviceType.Camera, "Hanwha"),
            ["00:40:7F"] = (ConnectedDeviceType.Camera, "FLIR"),
            ["BC:32:B2"] = (ConnectedDeviceType.Camera, "Verkada"),

            // WiFi APs / Controllers
            ["00:0B:86"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["24:DE:C6"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["D8:C7:C8"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["20:4C:03"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["6C:F3:7F"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["40:E3:D6"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["9C:1C:12"] = (ConnectedDeviceType.AccessPoint, "Aruba"),
            ["B0:B8:67"] = (ConnectedDeviceType.AccessPoint, "HPE Instant On"),
            ["98:F2:B3"] = (ConnectedDeviceType.AccessPoint, "HPE Instant On"),
            ["D4:C9:EF"] = (ConnectedDeviceType.AccessPoint, "HPE Instant On"),
            ["00:62:EC"] = (ConnectedDeviceType.AccessPoint, "Meraki"),
            ["0C:8D:DB"] = (ConnectedDeviceType.AccessPoint, "Meraki"),
            ["34:56:FE"] = (ConnectedDeviceType.AccessPoint, "Meraki"),
            ["E8:26:89"] = (ConnectedDeviceType.AccessPoint, "Meraki"),
            ["AC:17:C8"] = (ConnectedDeviceType.AccessPoint, "Meraki"),
            ["84:18:3A"] = (ConnectedDeviceType.AccessPoint, "Ruckus"),
            ["58:B6:33"] = (ConnectedDeviceType.AccessPoint, "Ruckus"),
            ["74:91:1A"] = (ConnectedDeviceType.AccessPoint, "Ruckus"),
            ["C4:01:7C"] = (ConnectedDeviceType.AccessPoint, "Ruckus"),
            ["F0:9F:C2"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["68:D7:9A"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["80:2A:A8"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["74:83:C2"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["FC:EC:DA"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["78:8A:20"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["44:D9:E7"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["E0:63:DA"] = (ConnectedDeviceType.AccessPoint, "Ubiquiti"),
            ["30:DE:4B"] = (ConnectedDeviceType.AccessPoint, "TP-Link"),
            ["98:DA:C4"] = (ConnectedDeviceType.AccessPoint, "TP-Link"),
            ["88:DC:96"] = (ConnectedDeviceType.AccessPoint, "EnGenius"),

            // UPS / PDU / Power
            ["00:C0:B7"] = (ConnectedDeviceType.Ups, "APC"),
            ["00:06:23"] = (ConnectedDeviceType.Ups, "MGE/Eaton"),
            ["00:20:85"] = (ConnectedDeviceType.Ups, "Eaton"),
            ["00:06:67"] = (ConnectedDeviceType.Ups, "Tripp Lite"),

            // Printers
            ["00:00:48"] = (ConnectedDeviceType.Printer, "Epson"),
            ["00:1B:A9"] = (ConnectedDeviceType.Printer, "Brother"),
            ["00:80:77"] = (ConnectedDeviceType.Printer, "Brother"),
            ["30:CD:A7"] = (ConnectedDeviceType.Printer, "Brother"),
            ["00:00:74"] = (ConnectedDeviceType.Printer, "Ricoh"),
            ["00:26:73"] = (ConnectedDeviceType.Printer, "Ricoh"),
            ["00:00:AA"] = (ConnectedDeviceType.Printer, "Xerox"),
            ["00:D0:D0"] = (ConnectedDeviceType.Printer, "Kyocera"),
        };

    // Additional vendors without standalone device-type certainty
    // These provide vendor identification even if device type is ambiguous
    private static readonly Dictionary<string, string> VendorOnlyTable =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Networking
            ["00:1A:A1"] = "Cisco",
            ["00:26:0B"] = "Cisco",
            ["D8:B1:90"] = "Cisco",
            ["00:1F:28"] = "HPE",
            ["00:1C:2E"] = "HPE",
            ["3C:D9:2B"] = "HPE",
            ["9C:8E:99"] = "HPE",
            ["94:57:A5"] = "HPE Aruba",
            ["A0:B3:CC"] = "HPE",

            // Server / Infra
            ["00:14:22"] = "Dell",
            ["F8:BC:12"] = "Dell",
            ["18:66:DA"] = "Dell",
            ["00:15:5D"] = "Microsoft Hyper-V",
            ["00:50:56"] = "VMware",
            ["00:0C:29"] = "VMware",
            ["00:1B:21"] = "Intel",
            ["3C:FD:FE"] = "Intel",

            // Storage
            ["00:11:32"] = "Synology",
            ["00:08:9B"] = "QNAP",

            // Smart Building / Door
            ["00:11:3A"] = "SALTO",
            ["E8:EB:34"] = "SALTO",
            ["00:A0:F8"] = "Zebra",
            ["AC:3F:A4"] = "Zebra",
            ["00:40:84"] = "Honeywell",
            ["00:10:73"] = "Crestron",
            ["00:05:A6"] = "Extron",
            ["B8:E9:37"] = "Sonos",
            ["48:A6:B8"] = "Sonos",
        };

    /// <summary>
    /// Look up a MAC address against the OUI table.
    /// Returns the mapped device type and vendor if found.
    /// Accepts formats: "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF", "AABBCCDDEEFF"
    /// </summary>
    public static (ConnectedDeviceType deviceType, string vendor)? Classify(string macAddress)
    {
        // Null, empty or all-whitespace input returns null before NormalizePrefix, which would
        // otherwise call Replace on a null string.
        if (string.IsNullOrWhiteSpace(macAddress))
            return null;

        // For example, "00-04-f2-12-34-56" becomes "00:04:F2", which the typed table maps to
        // (Phone, "Polycom").
        var prefix = NormalizePrefix(macAddress);
        // An empty prefix means fewer than six characters survived cleaning, so there is no full
        // OUI to look up.
        if (string.IsNullOrEmpty(prefix))
            return null;

        // Check the primary OUI table first (has both type + vendor)
        if (OuiTable.TryGetValue(prefix, out var entry))
            return entry;

        // VendorOnlyTable is not consulted here, so a recognised vendor such as "00:50:56" still
        // gives null when a device type is requested.
        return null;
    }

    /// <summary>
    /// Get vendor name from MAC, even if device type is unknown.
    /// </summary>
    public static string? GetVendor(string macAddress)
    {
        // The same blank-input guard as Classify, with the same null result for callers.
        if (string.IsNullOrWhiteSpace(macAddress))
            return null;

        // Uses the same normalization as Classify, so both methods accept the same input formats
        // and agree on which prefix they use.
        var prefix = NormalizePrefix(macAddress);
        // An input such as "00:04" cleans to four characters and returns null here rather than
        // matching a partial key.
        if (string.IsNullOrEmpty(prefix))
            return null;

        // The typed table is checked first, so its vendor name is returned whenever a prefix has
        // an entry there.
        if (OuiTable.TryGetValue(prefix, out var typed))
            return typed.Vendor;

        // This fallback covers prefixes that identify a maker but carry no device type. For
        // example, "00:0C:29:AB:CD:EF" misses the typed table and returns "VMware" here.
        if (VendorOnlyTable.TryGetValue(prefix, out var vendor))
            return vendor;

        // Null means the prefix is in neither table; an unknown vendor is not the same as a blank
        // or too-short input, though callers see null for both.
        return null;
    }

    /// <summary>
    /// Separators are removed before slicing, so colon, hyphen, dotted ("AABB.CCDD.EEFF") and bare
    /// forms all reduce to the same prefix. Characters are not checked to be hex digits, so non-hex
    /// text just forms a key that no table entry matches. Trim runs after the separator removal, so
    /// it only strips whitespace at the ends; spaces inside the string stay and shift the six
    /// characters taken.
    /// </summary>
    private static string NormalizePrefix(string mac)
    {
        // Strip separators and get the first 6 hex chars
        var cleaned = mac.Replace(":", "").Replace("-", "").Replace(".", "").Trim().ToUpperInvariant();
        // Only the first six characters are needed, so any longer input, including a full
        // twelve-digit address, passes this check.
        if (cleaned.Length < 6)
            return string.Empty;

        // The six characters are rebuilt as three colon-separated pairs to match the key format.
        // For example, "000C29ABCDEF" becomes "00:0C:29", and only its first six characters are
        // used.
        return $"{cleaned[0]}{cleaned[1]}:{cleaned[2]}{cleaned[3]}:{cleaned[4]}{cleaned[5]}";
    }
}
