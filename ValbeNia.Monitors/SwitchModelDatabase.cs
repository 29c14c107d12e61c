/*
 * Maps an SNMP-reported switch identity to port counts. A fixed, ordered table of model entries is
 * searched by case-insensitive substring against the model and sysDescr text. When no entry
 * matches, GetExpectedPortCount falls back to reading counts out of that same text. Lookup and the
 * fallback parser build the same uppercased "model sysDescr" string, so a pattern can appear in
 * either input or even span the joining space. The table is the only shared state: the static
 * initializer builds it, nothing in the class changes it afterwards, and GetAllModels hands it out
 * through a read-only wrapper. Callers get 0 rather than null when neither the table nor the text
 * yields a count.
 */
namespace ValbeNia.Monitors;

/// <summary>
/// sysDescr substring → expected total port count for switch models.
/// </summary>
public static class SwitchModelDatabase
{
    /// <summary>
    /// Well-known switch model entries
    /// </summary>
    public record SwitchModel(
        string Pattern,          // substring match against sysDescr (case insensitive)
        int TotalPorts,          // total port count (copper + uplink)
        int CopperPorts,         // downlink copper ports
        int SfpPorts,            // uplink SFP/SFP+ ports
        string Vendor,           // vendor name
        string Series            // product series
    );

    /// <summary>
    /// Lookup searches this table front to back, so an entry's position decides which one wins when
    /// several patterns occur in the text. In every entry TotalPorts equals CopperPorts plus
    /// SfpPorts, for example 24 + 4 = 28 for the 24-port four-uplink rows. Keep that sum when
    /// adding rows, because GetExpectedPortCount returns TotalPorts alone. When a pattern is a
    /// substring of a later pattern, as with MS120-24 before MS120-24P or US-8 before US-8-60W, the
    /// shorter entry is returned for both. In the pairs shown the counts are identical, so the port
    /// totals come out the same.
    /// </summary>
    private static readonly List<SwitchModel> _models = new()
    {
        // ========== HPE / Aruba Instant On ==========
        new("JL681A", 28, 24, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL682A", 52, 48, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL683A", 28, 24, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL684A", 52, 48, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL685A", 12, 8, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL686A", 12, 8, 4, "HPE/Aruba", "Instant On 1930"),
        new("JL805A", 28, 24, 4, "HPE/Aruba", "Instant On 1960"),
        new("JL806A", 52, 48, 4, "HPE/Aruba", "Instant On 1960"),
        new("JL807A", 28, 24, 4, "HPE/Aruba", "Instant On 1960"),
        new("JL808A", 52, 48, 4, "HPE/Aruba", "Instant On 1960"),
        new("JL809A", 14, 12, 2, "HPE/Aruba", "Instant On 1960"),
        new("JL811A", 8, 8, 0, "HPE/Aruba", "Instant On 1830"),
        new("JL812A", 24, 24, 0, "HPE/Aruba", "Instant On 1830"),
        new("JL813A", 48, 48, 0, "HPE/Aruba", "Instant On 1830"),
        new("JL814A", 12, 8, 4, "HPE/Aruba", "Instant On 1830"),
        new("R8R44A", 5, 5, 0, "HPE/Aruba", "Instant On 1430"),
        new("R8R45A", 8, 8, 0, "HPE/Aruba", "Instant On 1430"),
        new("R8R46A", 16, 16, 0, "HPE/Aruba", "Instant On 1430"),
        new("R8R47A", 24, 24, 0, "HPE/Aruba", "Instant On 1430"),
        new("R8R48A", 26, 24, 2, "HPE/Aruba", "Instant On 1430"),
        new("Instant On 1930 48G", 52, 48, 4, "HPE/Aruba", "Instant On 1930"),
        new("Instant On 1930 24G", 28, 24, 4, "HPE/Aruba", "Instant On 1930"),
        new("Instant On 1930 8G", 12, 8, 4, "HPE/Aruba", "Instant On 1930"),

        // ========== HPE ProCurve ==========
        new("J9772A", 52, 48, 4, "HPE/Aruba", "ProCurve 2530"),
        new("J9773A", 28, 24, 4, "HPE/Aruba", "ProCurve 2530"),
        new("J9774A", 10, 8, 2, "HPE/Aruba", "ProCurve 2530"),
        new("J9775A", 52, 48, 4, "HPE/Aruba", "ProCurve 2530"),
        new("J9776A", 28, 24, 4, "HPE/Aruba", "ProCurve 2530"),
        new("J9777A", 10, 8, 2, "HPE/Aruba", "ProCurve 2530"),
        new("JL354A", 28, 24, 4, "HPE/Aruba", "2540"),
        new("JL355A", 52, 48, 4, "HPE/Aruba", "2540"),
        new("JL356A", 28, 24, 4, "HPE/Aruba", "2540"),
        new("JL357A", 52, 48, 4, "HPE/Aruba", "2540"),
        new("JL253A", 28, 24, 4, "HPE/Aruba", "2930F"),
        new("JL254A", 52, 48, 4, "HPE/Aruba", "2930F"),
        new("JL255A", 28, 24, 4, "HPE/Aruba", "2930F"),
        new("JL256A", 52, 48, 4, "HPE/Aruba", "2930F"),
        new("JL258A", 12, 8, 4, "HPE/Aruba", "2930F"),
        new("JL319A", 28, 24, 4, "HPE/Aruba", "2930M"),
        new("JL320A", 52, 48, 4, "HPE/Aruba", "2930M"),
        new("JL321A", 28, 24, 4, "HPE/Aruba", "2930M"),
        new("JL322A", 52, 48, 4, "HPE/Aruba", "2930M"),
        new("J9726A", 28, 24, 4, "HP", "ProCurve 2920"),
        new("J9727A", 52, 48, 4, "HP", "ProCurve 2920"),
        new("J9728A", 28, 24, 4, "HP", "ProCurve 2920"),
        new("J9729A", 52, 48, 4, "HP", "ProCurve 2920"),
        new("J9145A", 28, 24, 4, "HP", "ProCurve 2910al"),
        new("J9146A", 52, 48, 4, "HP", "ProCurve 2910al"),
        new("J9147A", 28, 24, 4, "HP", "ProCurve 2910al"),
        new("J9148A", 52, 48, 4, "HP", "ProCurve 2910al"),
        new("J9623A", 28, 24, 4, "HP", "ProCurve 2620"),
        new("J9624A", 52, 48, 4, "HP", "ProCurve 2620"),
        new("J9625A", 28, 24, 4, "HP", "ProCurve 2620"),
        new("J9626A", 52, 48, 4, "HP", "ProCurve 2620"),
        new("J9562A", 14, 12, 2, "HP", "ProCurve 2620"),
        new("J9085A", 28, 24, 4, "HP", "ProCurve 2610"),
        new("J9086A", 52, 48, 4, "HP", "ProCurve 2610"),
        new("J9087A", 28, 24, 4, "HP", "ProCurve 2610"),
        new("J9088A", 52, 48, 4, "HP", "ProCurve 2610"),
        new("J9137A", 10, 8, 2, "HP", "ProCurve 2520"),
        new("J9138A", 26, 24, 2, "HP", "ProCurve 2520"),
        new("J9298A", 10, 8, 2, "HP", "ProCurve 2520G"),
        new("J9299A", 26, 24, 2, "HP", "ProCurve 2520G"),
        new("J9019A", 26, 24, 2, "HP", "ProCurve 2510"),
        new("J9020A", 50, 48, 2, "HP", "ProCurve 2510"),
        new("J4899A", 26, 24, 2, "HP", "ProCurve 2650"),
        new("J4899B", 50, 48, 2, "HP", "ProCurve 2650"),
        new("J8165A", 50, 48, 2, "HP", "ProCurve 2650-PWR"),
        new("J4900A", 26, 24, 2, "HP", "ProCurve 2626"),
        new("J4900B", 26, 24, 2, "HP", "ProCurve 2626"),
        new("J8164A", 26, 24, 2, "HP", "ProCurve 2626-PWR"),
        new("J4813A", 26, 24, 2, "HP", "ProCurve 2524"),
        new("J9021A", 26, 24, 2, "HP", "ProCurve 2810"),
        new("J9022A", 50, 48, 2, "HP", "ProCurve 2810"),
        new("J9470A", 28, 24, 4, "HP", "ProCurve 3500"),
        new("J9471A", 52, 48, 4, "HP", "ProCurve 3500"),
        new("J9472A", 28, 24, 4, "HP", "ProCurve 3500yl"),
        new("J9473A", 52, 48, 4, "HP", "ProCurve 3500yl"),
        new("J9449A", 10, 8, 2, "HP", "ProCurve 1810G"),
        new("J9450A", 26, 24, 2, "HP", "ProCurve 1810G"),
        new("J9091A", 28, 24, 4, "HP", "ProCurve E2610-24 PoE"),
        new("J9050A", 50, 48, 2, "HP", "ProCurve 2900-48G"),
        new("J9049A", 26, 24, 2, "HP", "ProCurve 2900-24G"),

        // ========== Cisco Catalyst ==========
        new("C1000-8T", 10, 8, 2, "Cisco", "Catalyst 1000"),
        new("C1000-8P", 10, 8, 2, "Cisco", "Catalyst 1000"),
        new("C1000-16T", 18, 16, 2, "Cisco", "Catalyst 1000"),
        new("C1000-16P", 18, 16, 2, "Cisco", "Catalyst 1000"),
        new("C1000-24T", 28, 24, 4, "Cisco", "Catalyst 1000"),
        new("C1000-24P", 28, 24, 4, "Cisco", "Catalyst 1000"),
        new("C1000-48T", 52, 48, 4, "Cisco", "Catalyst 1000"),
        new("C1000-48P", 52, 48, 4, "Cisco", "Catalyst 1000"),
        new("C9200L-24T", 28, 24, 4, "Cisco", "Catalyst 9200L"),
        new("C9200L-24P", 28, 24, 4, "Cisco", "Catalyst 9200L"),
        new("C9200L-48T", 52, 48, 4, "Cisco", "Catalyst 9200L"),
        new("C9200L-48P", 52, 48, 4, "Cisco", "Catalyst 9200L"),
        new("C9200-24T", 28, 24, 4, "Cisco", "Catalyst 9200"),
        new("C9200-24P", 28, 24, 4, "Cisco", "Catalyst 9200"),
        new("C9200-48T", 52, 48, 4, "Cisco", "Catalyst 9200"),
        new("C9200-48P", 52, 48, 4, "Cisco", "Catalyst 9200"),
        new("C9300-24T", 24, 24, 0, "Cisco", "Catalyst 9300"),
        new("C9300-24P", 24, 24, 0, "Cisco", "Catalyst 9300"),
        new("C9300-24U", 24, 24, 0, "Cisco", "Catalyst 9300"),
        new("C9300-48T", 48, 48, 0, "Cisco", "Catalyst 9300"),
        new("C9300-48P", 48, 48, 0, "Cisco", "Catalyst 9300"),
        new("C9300-48U", 48, 48, 0, "Cisco", "Catalyst 9300"),
        new("WS-C2960-24TC", 26, 24, 2, "Cisco", "Catalyst 2960"),
        new("WS-C2960-24TT", 26, 24, 2, "Cisco", "Catalyst 2960"),
        new("WS-C2960-48TC", 50, 48, 2, "Cisco", "Catalyst 2960"),
        new("WS-C2960-48TT", 50, 48, 2, "Cisco", "Catalyst 2960"),
        new("WS-C2960-8TC", 10, 8, 2, "Cisco", "Catalyst 2960"),
        new("WS-C2960S-24TS", 28, 24, 4, "Cisco", "Catalyst 2960-S"),
        new("WS-C2960S-24PS", 28, 24, 4, "Cisco", "Catalyst 2960-S"),
        new("WS-C2960S-48TS", 52, 48, 4, "Cisco", "Catalyst 2960-S"),
        new("WS-C2960S-48FPS", 52, 48, 4, "Cisco", "Catalyst 2960-S"),
        new("WS-C2960X-24TS", 28, 24, 4, "Cisco", "Catalyst 2960-X"),
        new("WS-C2960X-24PS", 28, 24, 4, "Cisco", "Catalyst 2960-X"),
        new("WS-C2960X-48TS", 52, 48, 4, "Cisco", "Catalyst 2960-X"),
        new("WS-C2960X-48FPS", 52, 48, 4, "Cisco", "Catalyst 2960-X"),
        new("WS-C3560-24TS", 26, 24, 2, "Cisco", "Catalyst 3560"),
        new("WS-C3560-24PS", 26, 24, 2, "Cisco", "Catalyst 3560"),
        new("WS-C3560-48TS", 52, 48, 4, "Cisco", "Catalyst 3560"),
        new("WS-C3560-48PS", 52, 48, 4, "Cisco", "Catalyst 3560"),
        new("WS-C3750-24TS", 26, 24, 2, "Cisco", "Catalyst 3750"),
        new("WS-C3750-48TS", 52, 48, 4, "Cisco", "Catalyst 3750"),

        // ========== Cisco Meraki ==========
        new("MS120-8", 10, 8, 2, "Cisco Meraki", "MS120"),
        new("MS120-8LP", 10, 8, 2, "Cisco Meraki", "MS120"),
        new("MS120-24", 28, 24, 4, "Cisco Meraki", "MS120"),
        new("MS120-24P", 28, 24, 4, "Cisco Meraki", "MS120"),
        new("MS120-48", 52, 48, 4, "Cisco Meraki", "MS120"),
        new("MS120-48LP", 52, 48, 4, "Cisco Meraki", "MS120"),
        new("MS120-48FP", 52, 48, 4, "Cisco Meraki", "MS120"),
        new("MS210-24", 28, 24, 4, "Cisco Meraki", "MS210"),
        new("MS210-24P", 28, 24, 4, "Cisco Meraki", "MS210"),
        new("MS210-48", 52, 48, 4, "Cisco Meraki", "MS210"),
        new("MS210-48LP", 52, 48, 4, "Cisco Meraki", "MS210"),
        new("MS210-48FP", 52, 48, 4, "Cisco Meraki", "MS210"),
        new("MS220-8", 10, 8, 2, "Cisco Meraki", "MS220"),
        new("MS220-8P", 10, 8, 2, "Cisco Meraki", "MS220"),
        new("MS220-24", 28, 24, 4, "Cisco Meraki", "MS220"),
        new("MS220-24P", 28, 24, 4, "Cisco Meraki", "MS220"),
        new("MS220-48", 52, 48, 4, "Cisco Meraki", "MS220"),
        new("MS220-48LP", 52, 48, 4, "Cisco Meraki", "MS220"),
        new("MS225-24", 28, 24, 4, "Cisco Meraki", "MS225"),
        new("MS225-24P", 28, 24, 4, "Cisco Meraki", "MS225"),
        new("MS225-48", 52, 48, 4, "Cisco Meraki", "MS225"),
        new("MS225-48LP", 52, 48, 4, "Cisco Meraki", "MS225"),
        new("MS250-24", 28, 24, 4, "Cisco Meraki", "MS250"),
        new("MS250-24P", 28, 24, 4, "Cisco Meraki", "MS250"),
        new("MS250-48", 52, 48, 4, "Cisco Meraki", "MS250"),
        new("MS250-48LP", 52, 48, 4, "Cisco Meraki", "MS250"),
        new("MS350-24", 28, 24, 4, "Cisco Meraki", "MS350"),
        new("MS350-24P", 28, 24, 4, "Cisco Meraki", "MS350"),
        new("MS350-48", 52, 48, 4, "Cisco Meraki", "MS350"),
        new("MS350-48LP", 52, 48, 4, "Cisco Meraki", "MS350"),
        new("MS390-24", 28, 24, 4, "Cisco Meraki", "MS390"),
        new("MS390-24P", 28, 24, 4, "Cisco Meraki", "MS390"),
        new("MS390-48", 52, 48, 4, "Cisco Meraki", "MS390"),
        new("MS390-48P", 52, 48, 4, "Cisco Meraki", "MS390"),

        // ========== Cisco Small Business (SG) ==========
        new("SG350-10", 10, 8, 2, "Cisco", "SG350"),
        new("SG350-28", 28, 24, 4, "Cisco", "SG350"),
        new("SG350-52", 52, 48, 4, "Cisco", "SG350"),
        new("SG250-26", 26, 24, 2, "Cisco", "SG250"),
        new("SG250-50", 50, 48, 2, "Cisco", "SG250"),
        new("SG300-10", 10, 8, 2, "Cisco", "SG300"),
        new("SG300-28", 28, 24, 4, "Cisco", "SG300"),
        new("SG300-52", 52, 48, 4, "Cisco", "SG300"),
        new("SG550X-24", 28, 24, 4, "Cisco", "SG550X"),
        new("SG550X-48", 52, 48, 4, "Cisco", "SG550X"),

        // ========== Cisco Business (CBS) ==========
        new("CBS350-8", 10, 8, 2, "Cisco", "CBS350"),
        new("CBS350-24", 28, 24, 4, "Cisco", "CBS350"),
        new("CBS350-48", 52, 48, 4, "Cisco", "CBS350"),
        new("CBS250-8", 10, 8, 2, "Cisco", "CBS250"),
        new("CBS250-24", 28, 24, 4, "Cisco", "CBS250"),
        new("CBS250-48", 52, 48, 4, "Cisco", "CBS250"),

        // ========== Ubiquiti UniFi ==========
        new("USW-8", 10, 8, 2, "Ubiquiti", "UniFi"),
        new("USW-Lite-8", 10, 8, 2, "Ubiquiti", "UniFi Lite"),
        new("USW-16-POE", 18, 16, 2, "Ubiquiti", "UniFi"),
        new("USW-Lite-16", 18, 16, 2, "Ubiquiti", "UniFi Lite"),
        new("USW-24", 26, 24, 2, "Ubiquiti", "UniFi"),
        new("USW-Pro-24", 28, 24, 4, "Ubiquiti", "UniFi Pro"),
        new("USW-48", 52, 48, 4, "Ubiquiti", "UniFi"),
        new("USW-Pro-48", 52, 48, 4, "Ubiquiti", "UniFi Pro"),
        new("US-8", 10, 8, 2, "Ubiquiti", "UniFi"),
        new("US-8-60W", 10, 8, 2, "Ubiquiti", "UniFi"),
        new("US-8-150W", 10, 8, 2, "Ubiquiti", "UniFi"),
        new("US-16-150W", 18, 16, 2, "Ubiquiti", "UniFi"),
        new("US-24", 26, 24, 2, "Ubiquiti", "UniFi"),
        new("US-24-250W", 26, 24, 2, "Ubiquiti", "UniFi"),
        new("US-24-500W", 26, 24, 2, "Ubiquiti", "UniFi"),
        new("US-48", 52, 48, 4, "Ubiquiti", "UniFi"),
        new("US-48-500W", 52, 48, 4, "Ubiquiti", "UniFi"),
        new("US-48-750W", 52, 48, 4, "Ubiquiti", "UniFi"),

        // ========== Juniper EX ==========
        new("EX2200-24T", 28, 24, 4, "Juniper", "EX2200"),
        new("EX2200-24P", 28, 24, 4, "Juniper", "EX2200"),
        new("EX2200-48T", 52, 48, 4, "Juniper", "EX2200"),
        new("EX2200-48P", 52, 48, 4, "Juniper", "EX2200"),
        new("EX2300-24T", 28, 24, 4, "Juniper", "EX2300"),
        new("EX2300-24P", 28, 24, 4, "Juniper", "EX2300"),
        new("EX2300-48T", 52, 48, 4, "Juniper", "EX2300"),
        new("EX2300-48P", 52, 48, 4, "Juniper", "EX2300"),
        new("EX3300-24T", 28, 24, 4, "Juniper", "EX3300"),
        new("EX3300-48T", 52, 48, 4, "Juniper", "EX3300"),
        new("EX4300-24T", 28, 24, 4, "Juniper", "EX4300"),
        new("EX4300-48T", 52, 48, 4, "Juniper", "EX4300"),

        // ========== Dell ==========
        new("N1124T", 28, 24, 4, "Dell", "N1100"),
        new("N1148T", 52, 48, 4, "Dell", "N1100"),
        new("N1124P", 28, 24, 4, "Dell", "N1100"),
        new("N1148P", 52, 48, 4, "Dell", "N1100"),

        // ========== Netgear ==========
        new("GS308", 8, 8, 0, "Netgear", "GS300"),
        new("GS310TP", 10, 8, 2, "Netgear", "GS300"),
        new("GS324", 24, 24, 0, "Netgear", "GS300"),
        new("GS348", 48, 48, 0, "Netgear", "GS300"),
        new("GS728TP", 28, 24, 4, "Netgear", "Smart Managed Pro"),
        new("GS752TP", 52, 48, 4, "Netgear", "Smart Managed Pro"),

        // ========== TP-Link ==========
        new("T1600G-28TS", 28, 24, 4, "TP-Link", "JetStream"),
        new("T1600G-52TS", 52, 48, 4, "TP-Link", "JetStream"),
        new("TL-SG3428", 28, 24, 4, "TP-Link", "JetStream"),
        new("TL-SG3452", 52, 48, 4, "TP-Link", "JetStream"),
    };

    /// <summary>
    /// Look up a switch model by partial name match against model and sysDescr.
    /// Returns null if no match found.
    /// </summary>
    public static SwitchModel? Lookup(string? model, string? sysDescr)
    {
        // A null model or sysDescr interpolates as an empty string, so the joined text is never
        // null; with both null it is a single space. Uppercasing this text and each pattern below
        // gives case-insensitive matching under the invariant culture, so results do not depend on
        // the host's current culture.
        var combined = $"{model} {sysDescr}".ToUpperInvariant();
        // Only whitespace remains when both inputs are null, empty or blank, and then null is
        // returned without scanning the table.
        if (string.IsNullOrWhiteSpace(combined)) return null;

        // Returns the first entry in table order whose uppercased pattern occurs anywhere in the
        // joined text, using an ordinal Contains. Example: model null and sysDescr "Cisco Meraki
        // MS120-24P" give " CISCO MERAKI MS120-24P". That text first contains "MS120-24", which
        // sits earlier than MS120-24P, so that entry with TotalPorts 28 is returned. Matches are
        // not anchored to word boundaries, so a pattern inside a longer token also counts.
        return _models.FirstOrDefault(m => combined.Contains(m.Pattern.ToUpperInvariant()));
    }

    /// <summary>
    /// Returns a best-guess total port count for a switch model, or 0 if unknown.
    /// Falls back to parsing port count from known patterns.
    /// </summary>
    public static int GetExpectedPortCount(string? model, string? sysDescr)
    {
        // A table hit wins outright, even when the text also names port counts that the parser
        // below would read differently.
        var match = Lookup(model, sysDescr);
        // Returns the table total, for example 52 for a sysDescr containing JL682A; CopperPorts
        // and SfpPorts are not consulted.
        if (match != null) return match.TotalPorts;

        // Fallback: parse port count from known patterns
        return ParsePortCountFromText(model, sysDescr);
    }

    /// <summary>
    /// Attempts to parse a port count from well-known naming patterns.
    /// </summary>
    private static int ParsePortCountFromText(string? model, string? sysDescr)
    {
        // Joins and uppercases the same way as Lookup, but with no blank check. Null or empty
        // inputs yield a string with no digits, so both regexes fail and 0 comes back.
        var combined = $"{model} {sysDescr}".ToUpperInvariant();
        // Running total of the two optional readings. It stays 0 if neither pattern is found, and
        // GetExpectedPortCount passes that on as unknown.
        var count = 0;

        // Try common port count tokens
        var gigabitMatch = System.Text.RegularExpressions.Regex.Match(combined, @"(\d+)G\b");
        // The regex takes the leftmost run of digits followed directly by G at a word boundary, so
        // "48G" matches but "48GE" and "G48" do not. Only the first such run is used, even when
        // the text lists several.
        if (gigabitMatch.Success)
        {
            // Adds the count read before G. A digit run too long for an int makes int.Parse throw
            // OverflowException, and nothing here catches it.
            count += int.Parse(gigabitMatch.Groups[1].Value);
        }

        // Matches digits followed by optional whitespace and then SFP, as in "4SFP" or "4 SFP". In
        // "10G SFP" the G sits between the digits and SFP, so nothing matches here, and only the G
        // regex above can have read that 10.
        var sfpMatch = System.Text.RegularExpressions.Regex.Match(combined, @"(\d+)\s*SFP");
        if (sfpMatch.Success)
        {
            // Adds the SFP reading to the G reading. Example: "ACME 24G 4 SFP" gives 24 from the
            // first regex and 4 here, 28 in total; text holding only "8G" gives 8.
            count += int.Parse(sfpMatch.Groups[1].Value);
        }

        // Returned as the plain sum with no upper bound. Any digits-then-G token is read as a
        // count, so "UPLINK 10G" alone yields 10.
        return count;
    }

    /// <summary>
    /// Get all known switch models (for reference/validation).
    /// </summary>
    public static IReadOnlyList<SwitchModel> GetAllModels() => _models.AsReadOnly();
}
