/*
 * Receives SNMP v1 and v2c traps on a UDP port and turns them into events. Start binds the socket
 * and runs ListenLoop in the background. Each datagram goes to ProcessTrap, which parses it with
 * SharpSnmpLib and classifies each message in ParseTrapMessage. The result then passes a debounce
 * keyed by source IP before TrapReceived is raised. Readable text lines go out through
 * TrapLogOutput and the logger. Stop cancels the loop and closes the socket; three counters track
 * received, processed and debounced traffic.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Serilog;

namespace ValbeNia.Monitors;

/// <summary>
/// Listens for SNMP v1/v2c traps on UDP port 162.
/// Parses incoming traps and emits them for the agent to act upon.
/// </summary>
public class SnmpTrapListener : IDisposable
{
    private readonly ILogger _logger;
    private readonly int _port;
    /// <summary>
    /// Start creates the client and Stop sets it to null; ListenLoop ends once it is null.
    /// </summary>
    private UdpClient? _udpClient;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private bool _isRunning;

    // Trap statistics
    public long TrapsReceived { get; private set; }
    /// <summary>
    /// TrapsReceived counts every datagram, TrapsProcessed counts each TrapReceived raised, and
    /// TrapsDebounced counts each event held back by the window. Empty, non-trap and ignored
    /// messages add only to TrapsReceived.
    /// </summary>
    public long TrapsProcessed { get; private set; }
    public long TrapsDebounced { get; private set; }
    public bool IsRunning => _isRunning;
    public DateTime? LastTrapTime { get; private set; }

    public event EventHandler<TrapReceivedEventArgs>? TrapReceived;
    /// <summary>Emitted for every processed trap (after filtering/debounce) with a human-readable summary.</summary>
    public event EventHandler<string>? TrapLogOutput;

    // Debounce: track last event time per source IP to prevent storms
    private readonly ConcurrentDictionary<string, DateTime> _lastTrapTime = new();
    /// <summary>
    /// Once an event fires for an IP, further events from that IP within the next 10 seconds are
    /// suppressed.
    /// </summary>
    private const int DebounceSeconds = 10;

    public SnmpTrapListener(int port = 162, ILogger? logger = null)
    {
        _port = port;
        _logger = logger ?? Log.Logger;
    }

    public void Start()
    {
        // A second Start while running returns early and does not bind again.
        if (_isRunning) return;

        try
        {
            _cts = new CancellationTokenSource();
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
            // The flag is set only after the bind succeeds. If the bind throws, this line is
            // skipped and the matching catch leaves the listener stopped.
            _isRunning = true;
            _listenTask = Task.Run(() => ListenLoop(_cts.Token), _cts.Token);
            _logger.Information("SNMP trap listener started on UDP port {Port}", _port);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            // A failed start is only logged; nothing is rethrown and Start may be called again.
            _isRunning = false;
            _logger.Warning("Trap listener: UDP port {Port} already in use", _port);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AccessDenied)
        {
            _isRunning = false;
            _logger.Warning("Trap listener: access denied on port {Port} (needs admin)", _port);
        }
        catch (Exception ex)
        {
            _isRunning = false;
            _logger.Error(ex, "Failed to start trap listener on port {Port}", _port);
        }
    }

    public void Stop()
    {
        if (!_isRunning) return;

        // Cancelling and then closing the socket makes the pending ReceiveAsync end with a
        // cancellation or disposal exception. ListenLoop treats both as a normal exit.
        _isRunning = false;
        _cts?.Cancel();
        _udpClient?.Close();
        _udpClient?.Dispose();
        _udpClient = null;
        // Waits at most 2 seconds for the loop and swallows whatever the wait throws, so shutdown
        // continues to the summary log.
        try { _listenTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _logger.Information("Trap listener stopped: {Received} received, {Processed} processed, {Debounced} debounced",
            TrapsReceived, TrapsProcessed, TrapsDebounced);
    }

    private async Task ListenLoop(CancellationToken ct)
    {
        // The loop ends on cancellation, when Stop sets the client to null, or through one of the
        // break cases below.
        while (!ct.IsCancellationRequested && _udpClient != null)
        {
            try
            {
                var result = await _udpClient.ReceiveAsync(ct);
                // The counter is raised before parsing, so datagrams that are later rejected are
                // still counted.
                TrapsReceived++;
                LastTrapTime = DateTime.UtcNow;

                var sourceIp = result.RemoteEndPoint.Address.ToString();
                var data = result.Buffer;
                ProcessTrap(sourceIp, data);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted) { break; }
            catch (Exception ex)
            {
                // Other receive errors are logged and the loop keeps listening; once cancellation
                // is requested they are not logged.
                if (!ct.IsCancellationRequested)
                    _logger.Debug("Trap receive error: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Called for parse failures, empty datagrams, non-trap PDUs, ignored and debounced traps, and
    /// for each classified trap before the debounce. Exceptions from TrapLogOutput handlers are
    /// swallowed so they cannot stop processing.
    /// </summary>
    private void EmitLog(string message)
    {
        // Fire event for the service log to consume, then also log locally
        try { TrapLogOutput?.Invoke(this, message); } catch { }
        _logger.Debug("TRAP: {Message}", message);
    }

    private void ProcessTrap(string sourceIp, byte[] data)
    {
        try
        {
            System.Collections.Generic.IList<ISnmpMessage> messages;
            try
            {
                messages = MessageFactory.ParseMessages(data, new Lextm.SharpSnmpLib.Security.UserRegistry());
            }
            catch (Exception ex)
            {
                EmitLog($"Received {data.Length} bytes from {sourceIp} — parse failed: {ex.Message}");
                // Even an unreadable datagram raises a RawTrap event, subject to the same
                // debounce, so traffic from a source is not dropped just because it cannot be
                // parsed.
                FireTrapIfNotDebounced(sourceIp, new TrapReceivedEventArgs
                {
                    SourceIp = sourceIp,
                    TrapType = "RawTrap",
                    Description = $"Unparseable trap ({data.Length} bytes)",
                    ReceivedAt = DateTime.UtcNow
                });
                return;
            }

            if (messages.Count == 0)
            {
                // A datagram that yields no messages produces only a log line, with no event and
                // no debounce entry.
                EmitLog($"Received {data.Length} bytes from {sourceIp} — empty (no SNMP messages)");
                return;
            }

            foreach (var message in messages)
            {
                // A null result means a non-trap PDU or an authentication failure, and that
                // message is skipped.
                var trapInfo = ParseTrapMessage(message, sourceIp);
                if (trapInfo != null)
                {
                    EmitLog($"{sourceIp} » {trapInfo.TrapType}: {trapInfo.Description}");
                    // If a TrapReceived handler throws, the outer catch logs it, and any remaining
                    // messages in the same datagram are not handled.
                    FireTrapIfNotDebounced(sourceIp, trapInfo);
                }
            }
        }
        catch (Exception ex)
        {
            EmitLog($"Error processing trap from {sourceIp}: {ex.Message}");
        }
    }

    private void FireTrapIfNotDebounced(string sourceIp, TrapReceivedEventArgs trapInfo)
    {
        var now = DateTime.UtcNow;
        if (ShouldDebounce(sourceIp))
        {
            TrapsDebounced++;
            EmitLog($"  (debounced — scan already pending for {sourceIp})");
            return;
        }

        // The time is stored only when an event fires, so suppressed traps do not extend the
        // window. For example, traps from one IP at 0 s, 5 s and 12 s fire, are suppressed, then
        // fire again.
        _lastTrapTime[sourceIp] = now;
        TrapsProcessed++;
        TrapReceived?.Invoke(this, trapInfo);
    }

    private bool ShouldDebounce(string sourceIp)
    {
        if (_lastTrapTime.TryGetValue(sourceIp, out var lastTime))
        {
            // An IP with no stored time is never debounced.
            return (DateTime.UtcNow - lastTime).TotalSeconds < DebounceSeconds;
        }
        return false;
    }

    // ── Trap Parsing ─────────────────────────────────────────────────

    private TrapReceivedEventArgs? ParseTrapMessage(ISnmpMessage message, string sourceIp)
    {
        var pdu = message.Pdu();
        // A message without a PDU produces no event.
        if (pdu == null) return null;

        // Get varbinds, with fallback to empty list
        var variables = pdu.Variables?.ToList() ?? new List<Variable>();

        string trapOid = "";
        string trapType = "";
        string description = "";

        // SNMPv2c Trap (PDU type 167)
        if (pdu.TypeCode == SnmpType.TrapV2Pdu)
        {
            foreach (var v in variables)
            {
                // The first varbind with this OID supplies trapOid, and ClassifyTrapOid maps it to
                // a type. ClassifyTrapOid never returns an empty type, so the fallback below
                // applies only when no such varbind exists.
                if (v.Id.ToString() == "1.3.6.1.6.3.1.1.4.1.0")
                {
                    trapOid = v.Data.ToString() ?? "";
                    (trapType, description) = ClassifyTrapOid(trapOid, variables);
                    break;
                }
            }

            if (string.IsNullOrEmpty(trapType))
            {
                trapType = "v2cTrap";
                description = $"SNMPv2c trap ({variables.Count} varbinds)";
            }
        }
        // SNMPv1 Trap (PDU type 164)
        else if (pdu.TypeCode == SnmpType.TrapV1Pdu)
        {
            try
            {
                // If the cast or a field read throws, the catch falls back to a generic v1
                // description built from the varbind count.
                var v1Trap = (TrapV1Pdu)pdu;
                var generic = (int)v1Trap.Generic;
                var specific = v1Trap.Specific;
                var enterprise = v1Trap.Enterprise?.ToString() ?? "";

                // Generic codes 0 to 6 map to fixed types. Any other value is reported with its
                // raw generic and specific numbers.
                switch (generic)
                {
                    case 0:
                        trapType = "ColdStart";
                        description = "Device cold start (rebooted)";
                        break;
                    case 1:
                        trapType = "WarmStart";
                        description = "Device warm start";
                        break;
                    case 2:
                        trapType = "LinkDown";
                        description = FormatV1LinkTrap("Link DOWN", variables);
                        break;
                    case 3:
                        trapType = "LinkUp";
                        description = FormatV1LinkTrap("Link UP", variables);
                        break;
                    case 4:
                        trapType = "AuthFailure";
                        description = "SNMP authentication failure";
                        break;
                    case 5:
                        trapType = "EgpLoss";
                        description = "EGP neighbor loss";
                        break;
                    case 6:
                        // Enterprise-specific — classify by enterprise OID
                        trapType = "Enterprise";
                        description = FormatEnterpriseTrap(enterprise, specific, variables);
                        break;
                    default:
                        trapType = "v1Trap";
                        description = $"SNMPv1 generic={generic} specific={specific}";
                        break;
                }
            }
            catch
            {
                trapType = "v1Trap";
                description = $"SNMPv1 trap ({variables.Count} varbinds)";
            }
        }
        else
        {
            EmitLog($"Non-trap PDU from {sourceIp}: type={pdu.TypeCode}");
            return null;
        }

        // Skip authentication failures — they're noise
        if (trapType == "AuthFailure")
        {
            EmitLog($"  (auth failure from {sourceIp} — ignored)");
            return null;
        }

        var variablesDict = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var v in variables)
        {
            // If an OID appears twice, the later value overwrites the earlier one.
            variablesDict[v.Id.ToString()] = v.Data.ToString() ?? "";
        }

        return new TrapReceivedEventArgs
        {
            SourceIp = sourceIp,
            TrapOid = trapOid,
            TrapType = trapType,
            Description = description,
            ReceivedAt = DateTime.UtcNow,
            Variables = variablesDict
        };
    }

    /// <summary>
    /// Well-known SNMPv2 trap OIDs → human-readable type/description.
    /// </summary>
    private static (string trapType, string description) ClassifyTrapOid(string trapOid, System.Collections.Generic.List<Variable> variables)
    {
        // Arms are tried from top to bottom and the first match wins. Because the HPE test is a
        // substring match and runs before the Cisco prefix test, an OID under the Cisco prefix
        // that contains "11.2.14" is classed as HpeEvent. Anything unmatched becomes Enterprise,
        // with the OID in the text.
        return trapOid switch
        {
            "1.3.6.1.6.3.1.1.5.1" => ("ColdStart", "Device cold start (rebooted)"),
            "1.3.6.1.6.3.1.1.5.2" => ("WarmStart", "Device warm start"),
            "1.3.6.1.6.3.1.1.5.3" => ("LinkDown", FormatV2LinkTrap("Link DOWN", variables)),
            "1.3.6.1.6.3.1.1.5.4" => ("LinkUp", FormatV2LinkTrap("Link UP", variables)),
            "1.3.6.1.6.3.1.1.5.5" => ("AuthFailure", "SNMP authentication failure"),
            // LLDP (IEEE 802.1AB)
            var lldp when lldp.StartsWith("1.0.8802.1.1.2") => ("LldpChange", $"LLDP topology change"),
            // PoE (IEEE 802.3 / RFC 3621)
            var poe when poe.StartsWith("1.3.6.1.2.1.105.0") => ("PoeEvent", $"PoE power event"),
            // HPE proprietary
            var hpe when hpe.Contains("11.2.14") => ("HpeEvent", $"HPE event ({trapOid})"),
            // Cisco proprietary
            var cisco when cisco.StartsWith("1.3.6.1.4.1.9") => ("CiscoEvent", $"Cisco event ({trapOid})"),
            // ENTITY-MIB (module insertion/removal)
            var ent when ent.StartsWith("1.3.6.1.2.1.47") => ("EntityChange", "Module/hardware change"),
            // Everything else
            _ => ("Enterprise", $"Enterprise trap ({trapOid})"),
        };
    }

    private static string FormatV2LinkTrap(string prefix, System.Collections.Generic.List<Variable> variables)
    {
        var portInfo = "";
        foreach (var v in variables)
        {
            var oid = v.Id.ToString();
            // A varbind under the ".2." prefix always overwrites portInfo, while one under ".1."
            // is used only if nothing has been found yet. So the ".2." value wins regardless of
            // order: a .1.=5 and .2.=Gi1/0/5 pair gives "Link DOWN — Gi1/0/5", while .1.=5 alone
            // gives "Link DOWN — port 5".
            if (oid.StartsWith("1.3.6.1.2.1.2.2.1.2."))
                portInfo = $" — {v.Data}";
            else if (string.IsNullOrEmpty(portInfo) && oid.StartsWith("1.3.6.1.2.1.2.2.1.1."))
                portInfo = $" — port {v.Data}";
        }
        return prefix + portInfo;
    }

    private static string FormatV1LinkTrap(string prefix, System.Collections.Generic.List<Variable> variables)
    {
        // SNMPv1 linkDown/linkUp: ENTERPRISE then ifIndex=value in variables[0]
        if (variables.Count > 0)
        {
            // Only the first varbind is examined; if it matches neither prefix, the prefix text is
            // returned alone.
            var v = variables[0];
            var oid = v.Id.ToString();
            if (oid.StartsWith("1.3.6.1.2.1.2.2.1.1."))
                return $"{prefix} — port ifIndex {v.Data}";
            else if (oid.StartsWith("1.3.6.1.2.1.2.2.1.2."))
                return $"{prefix} — {v.Data}";
        }
        return prefix;
    }

    private static string FormatEnterpriseTrap(string enterprise, int specific, System.Collections.Generic.List<Variable> variables)
    {
        // The checks run in order: the "11.2.14" substring, the Cisco prefix, then the "11.2.3"
        // substring, and only the last can produce link text. For example, specific=2 with a first
        // varbind under the ".1." prefix holding 7 gives "Link DOWN — port ifIndex 7", while the
        // trap type stays Enterprise.
        if (enterprise.Contains("11.2.14"))
            return $"HPE event (specific={specific}, {variables.Count} varbinds)";
        if (enterprise.StartsWith("1.3.6.1.4.1.9"))
            return $"Cisco event (specific={specific}, {variables.Count} varbinds)";
        if (enterprise.Contains("11.2.3"))
        {
            // HPE v1 link events use specific=1 (up) or specific=2 (down)
            return specific switch
            {
                1 => FormatV1LinkTrap("Link UP", variables),
                2 => FormatV1LinkTrap("Link DOWN", variables),
                _ => $"HPE link event (specific={specific})"
            };
        }
        return $"Enterprise ({enterprise}) specific={specific} ({variables.Count} varbinds)";
    }

    public void Dispose()
    {
        // Stop does nothing when the listener is not running, but the token source is disposed
        // either way.
        Stop();
        _cts?.Dispose();
    }
}

/// <summary>
/// Carries the data for TrapReceived. RawTrap events from unparseable datagrams leave TrapOid empty
/// and Variables empty.
/// </summary>
public class TrapReceivedEventArgs : EventArgs
{
    public string SourceIp { get; set; } = string.Empty;
    public string TrapOid { get; set; } = string.Empty;
    public string TrapType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime ReceivedAt { get; set; }
    public Dictionary<string, string> Variables { get; set; } = new();
}
