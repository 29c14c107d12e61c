namespace ValbeNia.Core.Interfaces;

/// <summary>
/// Interface for the SNMP trap receiver
/// </summary>
public interface ISnmpTrapHandler
{
    /// <summary>
    /// Start receiving traps
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stop receiving traps
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Raised when a trap is received
    /// </summary>
    event EventHandler<SnmpTrapEventArgs>? TrapReceived;
}
