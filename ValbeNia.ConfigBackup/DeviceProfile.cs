namespace ValbeNia.ConfigBackup;

/// <summary>
/// How to talk to one kind of device over SSH: its prompts, the commands that show its
/// configuration and the output lines to drop before hashing.
/// </summary>
public class DeviceProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DefaultPort { get; set; } = 22;

    /// <summary>Regular expressions matched against the shell output (multiline).</summary>
    public string LoginPrompt { get; set; } = string.Empty;
    public string PasswordPrompt { get; set; } = string.Empty;
    public string CommandPrompt { get; set; } = string.Empty;

    /// <summary>
    /// Prompt for the enable password after EnableCommand; profiles with an enable command that
    /// leave it unset get the usual password prompt.
    /// </summary>
    public string EnablePrompt { get; set; } = @"[Pp]assword:";

    /// <summary>Commands; an empty EnableCommand or DisablePaging is skipped. DisablePaging may hold several lines.</summary>
    public string EnableCommand { get; set; } = string.Empty;
    public string DisablePaging { get; set; } = string.Empty;
    public string ShowRunningConfig { get; set; } = string.Empty;
    public string ShowStartupConfig { get; set; } = string.Empty;
    public string ShowVersion { get; set; } = string.Empty;
    public string ExitCommand { get; set; } = string.Empty;

    /// <summary>Regular expressions; configuration lines matching any of them are left out of the hash only, not of the stored configuration.</summary>
    public List<string> StripPatterns { get; set; } = new();

    /// <summary>Text that starts / ends the configuration in the command output, where the profile names one.</summary>
    public string? ConfigStartMarker { get; set; }
    public string? ConfigEndMarker { get; set; }
}
