/*
 * Holds a fixed table of built-in device profiles, keyed by a lowercase identifier. Each profile
 * supplies the prompt regexes and the CLI command strings that SshDeviceClient uses to drive an
 * SSH shell session. The table is built once, when the class is first used, and this class only
 * reads it after that. Get and Exists lowercase the requested identifier before the lookup, so
 * callers may pass any casing. GetAll exposes every profile, and GetByVendor regroups the same
 * entries into lists of identifiers per vendor name. An empty command string means the client
 * skips that step: EnterEnableModeAsync and DisablePagingAsync return true at once when their
 * command is empty.
 */
using ValbeNia.Core.Models;

namespace ValbeNia.ConfigBackup;

/// <summary>
/// Built-in device type profiles for network device backup.
/// </summary>
public static class DeviceProfiles
{
    /// <summary>
    /// Keys use the dictionary's default ordinal, case-sensitive comparer, and each key is
    /// identical to its profile's Id and written in lowercase. Because Get and Exists lowercase
    /// their argument, a key containing an uppercase letter could never be found. SshDeviceClient
    /// matches the prompt regexes with RegexOptions.Multiline against the last output line after
    /// ANSI stripping, so "[#&gt;]\s*$" accepts "Switch#" or "Switch&gt;". The FortiGate
    /// DisablePaging value holds real newlines, which DisablePagingAsync splits into three
    /// commands, waiting for the prompt after each one.
    /// </summary>
    private static readonly Dictionary<string, DeviceProfile> _profiles = new()
    {
        // ═══════════════════════════════════════════════════════════════════
        // CISCO
        // ═══════════════════════════════════════════════════════════════════
        
        ["cisco_ios"] = new DeviceProfile
        {
            Id = "cisco_ios",
            Name = "Cisco IOS",
            Vendor = "Cisco",
            Description = "Cisco IOS switches and routers",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnablePrompt = @"[Pp]assword:",
            EnableCommand = "enable",
            DisablePaging = "terminal length 0",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show startup-config",
            ShowVersion = "show version",
            ExitCommand = "exit",
            StripPatterns = new() { @"^Building configuration\.\.\.", @"^Current configuration\s*:", @"^!\s*$", @"^end\s*$" },
            ConfigStartMarker = "version ",
            ConfigEndMarker = "end"
        },

        ["cisco_nxos"] = new DeviceProfile
        {
            Id = "cisco_nxos",
            Name = "Cisco NX-OS",
            Vendor = "Cisco",
            Description = "Cisco Nexus switches",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "",
            DisablePaging = "terminal length 0",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show startup-config",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // HP / HPE / ARUBA
        // ═══════════════════════════════════════════════════════════════════

        ["hp_procurve"] = new DeviceProfile
        {
            Id = "hp_procurve",
            Name = "HP ProCurve",
            Vendor = "HPE",
            Description = "HP/HPE ProCurve switches",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "no page",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show config",
            ShowVersion = "show version",
            ExitCommand = "exit",
            StripPatterns = new() { @"^Running configuration:", @"^; .*$" }
        },

        ["hp_aruba_os"] = new DeviceProfile
        {
            Id = "hp_aruba_os",
            Name = "HPE Aruba OS",
            Vendor = "HPE Aruba",
            Description = "HPE Aruba switches (ArubaOS-Switch/ArubaOS-CX)",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "no page",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show config",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        ["aruba_cx"] = new DeviceProfile
        {
            Id = "aruba_cx",
            Name = "Aruba CX",
            Vendor = "HPE Aruba",
            Description = "Aruba CX switches",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "",
            DisablePaging = "no page",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show startup-config",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // RUCKUS / BROCADE
        // ═══════════════════════════════════════════════════════════════════

        ["ruckus_icx"] = new DeviceProfile
        {
            Id = "ruckus_icx",
            Name = "Ruckus ICX",
            Vendor = "Ruckus/CommScope",
            Description = "Ruckus ICX switches (formerly Brocade)",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "skip-page-display",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show configuration",
            ShowVersion = "show version",
            ExitCommand = "exit",
            StripPatterns = new() { @"^Current configuration:", @"^!\s*$" }
        },

        ["ruckus_fastiron"] = new DeviceProfile
        {
            Id = "ruckus_fastiron",
            Name = "Ruckus FastIron",
            Vendor = "Ruckus/CommScope",
            Description = "Ruckus FastIron switches",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "skip-page-display",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show configuration",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // JUNIPER
        // ═══════════════════════════════════════════════════════════════════

        ["juniper_junos"] = new DeviceProfile
        {
            Id = "juniper_junos",
            Name = "Juniper JunOS",
            Vendor = "Juniper",
            Description = "Juniper switches and routers",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[%>]\s*$",
            EnableCommand = "",
            DisablePaging = "set cli screen-length 0",
            ShowRunningConfig = "show configuration | display set",
            ShowStartupConfig = "show configuration",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // UBIQUITI
        // ═══════════════════════════════════════════════════════════════════

        ["ubiquiti_edgeswitch"] = new DeviceProfile
        {
            Id = "ubiquiti_edgeswitch",
            Name = "Ubiquiti EdgeSwitch",
            Vendor = "Ubiquiti",
            Description = "Ubiquiti EdgeSwitch",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]sername:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "terminal length 0",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show startup-config",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // MIKROTIK
        // ═══════════════════════════════════════════════════════════════════

        ["mikrotik_routeros"] = new DeviceProfile
        {
            Id = "mikrotik_routeros",
            Name = "MikroTik RouterOS",
            Vendor = "MikroTik",
            Description = "MikroTik routers and switches",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"]\s*>\s*$",
            EnableCommand = "",
            DisablePaging = "",  // Not needed - /export outputs complete config
            ShowRunningConfig = "/export",
            ShowStartupConfig = "/export",
            ShowVersion = "/system resource print",
            ExitCommand = "/quit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // FORTINET
        // ═══════════════════════════════════════════════════════════════════

        ["fortinet_fortigate"] = new DeviceProfile
        {
            Id = "fortinet_fortigate",
            Name = "Fortinet FortiGate",
            Vendor = "Fortinet",
            Description = "FortiGate firewalls",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#$]\s*$",
            EnableCommand = "",
            DisablePaging = "config system console\nset output standard\nend",
            ShowRunningConfig = "show full-configuration",
            ShowStartupConfig = "show full-configuration",
            ShowVersion = "get system status",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // PALO ALTO
        // ═══════════════════════════════════════════════════════════════════

        ["paloalto_panos"] = new DeviceProfile
        {
            Id = "paloalto_panos",
            Name = "Palo Alto PAN-OS",
            Vendor = "Palo Alto",
            Description = "Palo Alto firewalls",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[>]\s*$",
            EnableCommand = "",
            DisablePaging = "set cli pager off",
            ShowRunningConfig = "show config running",
            ShowStartupConfig = "show config saved",
            ShowVersion = "show system info",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // DELL
        // ═══════════════════════════════════════════════════════════════════

        ["dell_powerconnect"] = new DeviceProfile
        {
            Id = "dell_powerconnect",
            Name = "Dell PowerConnect",
            Vendor = "Dell",
            Description = "Dell PowerConnect switches",
            DefaultPort = 22,
            LoginPrompt = @"[Uu]ser:",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[#>]\s*$",
            EnableCommand = "enable",
            DisablePaging = "terminal length 0",
            ShowRunningConfig = "show running-config",
            ShowStartupConfig = "show startup-config",
            ShowVersion = "show version",
            ExitCommand = "exit"
        },

        // ═══════════════════════════════════════════════════════════════════
        // GENERIC LINUX
        // ═══════════════════════════════════════════════════════════════════
        
        ["generic_linux"] = new DeviceProfile
        {
            Id = "generic_linux",
            Name = "Linux Server",
            Vendor = "Generic",
            Description = "Linux servers (pulls network config)",
            DefaultPort = 22,
            LoginPrompt = @"[Ll]ogin:|[$#]\s*$",
            PasswordPrompt = @"[Pp]assword:",
            CommandPrompt = @"[$#]\s*$",
            EnableCommand = "",
            DisablePaging = "",
            ShowRunningConfig = "cat /etc/network/interfaces 2>/dev/null || ip addr show",
            ShowStartupConfig = "cat /etc/network/interfaces 2>/dev/null || nmcli connection show",
            ShowVersion = "uname -a",
            ExitCommand = "exit"
        }
    };

    /// <summary>
    /// Returns the dictionary's value collection rather than a snapshot, so it lists all fourteen
    /// built-in profiles. The order is whatever the Dictionary enumerates, not a defined sort.
    /// </summary>
    public static IEnumerable<DeviceProfile> GetAll() => _profiles.Values;

    /// <summary>
    /// Lowercases the identifier with the invariant culture before the lookup, so "Cisco_IOS" and
    /// "CISCO_IOS" both resolve to the cisco_ios profile. An unknown identifier yields null rather
    /// than throwing, but a null profileId throws when ToLowerInvariant is called on it.
    /// </summary>
    public static DeviceProfile? Get(string profileId)
    {
        // TryGetValue does a single lookup and avoids the KeyNotFoundException that the indexer
        // would raise for a missing key.
        return _profiles.TryGetValue(profileId.ToLowerInvariant(), out var profile) ? profile : null;
    }

    /// <summary>
    /// Applies the same invariant lowercasing as Get, so Exists(x) is true exactly when Get(x)
    /// returns a profile; a null argument throws here too.
    /// </summary>
    public static bool Exists(string profileId) => _profiles.ContainsKey(profileId.ToLowerInvariant());

    /// <summary>
    /// Builds a new dictionary on each call, mapping each distinct Vendor string to the Ids of its
    /// profiles, so callers may change the result without touching the built-in table. Vendor names
    /// are compared exactly, so "HPE" and "HPE Aruba" form separate groups. "HPE" maps to
    /// hp_procurve alone, and "HPE Aruba" maps to hp_aruba_os and aruba_cx.
    /// </summary>
    public static Dictionary<string, List<string>> GetByVendor()
    {
        // The default comparer keeps vendor keys case-sensitive, so two spellings of the same
        // vendor that differ only in case would form two groups.
        var result = new Dictionary<string, List<string>>();
        foreach (var profile in _profiles.Values)
        {
            // The first profile seen for a vendor creates that vendor's list and later ones append
            // to it; for example, both Cisco profiles end up in one two-item "Cisco" list.
            if (!result.ContainsKey(profile.Vendor))
                result[profile.Vendor] = new List<string>();
            // Adds profile.Id rather than the dictionary key; the two are identical for every
            // built-in entry, so the returned Ids can be passed straight back to Get.
            result[profile.Vendor].Add(profile.Id);
        }
        // For the built-in table this holds eleven vendor keys, whose lists together contain all
        // fourteen profile Ids.
        return result;
    }
}
