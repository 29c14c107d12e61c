using System.Globalization;
using System.Text.RegularExpressions;
using Serilog;
using ValbeNia.Core.Interfaces;

namespace ValbeNia.Comms;

/// <summary>
/// Joins terminal sessions to the portal: an "open_terminal" command from a heartbeat reply opens
/// the session through TerminalManager, then the relay polls the portal, carrying what the portal
/// user types to the device and the device's output back, until either side ends it.
/// </summary>
public class TerminalRelay
{
    private const int PollIntervalMs = 300;

    private readonly CloudClient _cloudClient;
    private readonly TerminalManager _terminalManager;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private int _activeSessions;

    /// <summary>
    /// One line for each thing that happens to a session, for the Terminal tab.
    /// </summary>
    public event EventHandler<string>? Log;

    /// <summary>
    /// A short status for the Terminal tab: "Idle", "Connecting to ..." or the number of open
    /// sessions.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    public TerminalRelay(CloudClient cloudClient, TerminalManager terminalManager, ILogger? logger = null)
    {
        _cloudClient = cloudClient;
        _terminalManager = terminalManager;
        _logger = logger ?? Serilog.Log.Logger;
    }

    /// <summary>
    /// Starts a relayed session for each "open_terminal" command (parameters session_id,
    /// ip_address, port, protocol "ssh" or "telnet", username, password); other commands are
    /// logged and left alone. Returns at once; the sessions run in the background.
    /// </summary>
    public void HandleCommands(IEnumerable<PendingCommand> commands)
    {
        foreach (var command in commands)
        {
            if (command.CommandType == "open_terminal" && command.Parameters != null)
                _ = RunSessionAsync(command.Parameters, _cts.Token);
            else
                WriteLog("Command {CommandId} ({CommandType}) is not handled by the agent", command.CommandId, command.CommandType);
        }
    }

    /// <summary>
    /// Ends every relayed session.
    /// </summary>
    public void Stop() => _cts.Cancel();

    private async Task RunSessionAsync(Dictionary<string, object> parameters, CancellationToken cancellationToken)
    {
        string Get(string key) => parameters.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        var sessionId = Get("session_id");
        var protocol = Get("protocol") is "telnet" ? "telnet" : "ssh";
        var host = Get("ip_address");
        var port = int.TryParse(Get("port"), out var p) ? p : protocol == "telnet" ? 23 : 22;
        var username = Get("username");

        WriteLog("Session {SessionId}: opening {Protocol} to {Username}@{Host}:{Port}", sessionId, protocol, username, host, port);
        StatusChanged?.Invoke(this, $"Connecting to {host}...");
        TerminalSession session;
        try
        {
            session = await _terminalManager.OpenAsync(sessionId, protocol, host, port, username, Get("password"), cancellationToken);
        }
        catch (Exception ex)
        {
            WriteLog("Session {SessionId}: could not connect: {Error}", sessionId, ex.Message);
            ReportStatus();
            if (!cancellationToken.IsCancellationRequested)
                await _cloudClient.ExchangeTerminalAsync(sessionId, $"Could not connect to {host}:{port}: {ex.Message}\r\n", true, cancellationToken);
            return;
        }

        Interlocked.Increment(ref _activeSessions);
        WriteLog("Session {SessionId}: connected", sessionId);
        ReportStatus();
        var reason = "agent stopped";
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var deviceEnded = !session.IsOpen;
                var (ok, input, portalClosed) = await _cloudClient.ExchangeTerminalAsync(sessionId, session.TakeOutput(), deviceEnded, cancellationToken);
                if (deviceEnded || !ok || portalClosed)
                {
                    reason = deviceEnded ? "device ended the session" : ok ? "closed by the portal" : "portal unreachable";
                    break;
                }
                if (input.Length > 0)
                    session.Send(input);
                await Task.Delay(PollIntervalMs, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            reason = ex.Message;
        }
        finally
        {
            _terminalManager.Close(sessionId);
            Interlocked.Decrement(ref _activeSessions);
            WriteLog("Session {SessionId}: closed ({Reason})", sessionId, reason);
            ReportStatus();
        }
    }

    private void ReportStatus()
    {
        var active = Volatile.Read(ref _activeSessions);
        StatusChanged?.Invoke(this, active == 0 ? "Idle" : $"{active} session(s) open");
    }

    /// <summary>
    /// Logs the event with its named properties and gives the Terminal tab the same text.
    /// </summary>
    private void WriteLog(string template, params object[] values)
    {
        _logger.Information("Terminal relay: " + template, values);
        var index = 0;
        var format = Regex.Replace(template, @"\{\w+\}", _ => "{" + index++ + "}");
        Log?.Invoke(this, string.Format(CultureInfo.InvariantCulture, format, values));
    }
}
