using System.Text;
using System.Text.RegularExpressions;
using ValbeNia.Core.Models;
using Renci.SshNet;
using Serilog;

namespace ValbeNia.ConfigBackup;

/// <summary>
/// SSH client for executing commands on network devices.
/// Uses SSH.NET library for reliable SSH connections.
/// </summary>
public class SshDeviceClient : IDisposable
{
    private readonly ILogger _logger;
    private readonly BackupTarget _target;
    private readonly DeviceProfile _profile;
    /// <summary>
    /// Both stay null until ConnectAsync opens a shell, and become null again after Disconnect;
    /// each use checks for that first.
    /// </summary>
    private SshClient? _sshClient;
    private ShellStream? _shellStream;
    private bool _disposed;

    public bool IsConnected => _sshClient?.IsConnected ?? false;
    /// <summary>
    /// Counts from the last data received, not from the start of the command. A configuration that
    /// keeps streaming with gaps under 15 seconds is therefore read in full, however long it takes
    /// overall.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 15;
    /// <summary>
    /// Passed to SSH.NET as the connection timeout; it does not bound the later prompt waits.
    /// </summary>
    public int ConnectionTimeoutSeconds { get; set; } = 10;

    public SshDeviceClient(BackupTarget target, DeviceProfile profile, ILogger? logger = null)
    {
        _target = target;
        _profile = profile;
        // Falls back to Serilog's global logger when none is given.
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Connect to the device via SSH.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Information("Connecting to {IP}:{Port} via SSH", _target.IpAddress, _target.Port);

            var connectionInfo = new ConnectionInfo(
                _target.IpAddress,
                _target.Port,
                _target.Username,
                new PasswordAuthenticationMethod(_target.Username, _target.Password))
            {
                Timeout = TimeSpan.FromSeconds(ConnectionTimeoutSeconds)
            };

            _sshClient = new SshClient(connectionInfo);
            // The first connection keeps the host key's fingerprint on the target; a later key that
            // differs is not trusted, so the credentials never reach another host.
            _sshClient.HostKeyReceived += (sender, e) =>
            {
                // The first key seen is accepted and written into the target. The pin outlasts
                // this client only if the caller keeps that target's fingerprint.
                _target.HostKeyFingerprint ??= e.FingerPrintSHA256;
                e.CanTrust = e.FingerPrintSHA256 == _target.HostKeyFingerprint;
                if (!e.CanTrust)
                    _logger.Warning("Host key of {IP} has changed ({Fingerprint}); not connecting",
                        _target.IpAddress, e.FingerPrintSHA256);
            };
            
            // Run connection in task to support cancellation
            await Task.Run(() => _sshClient.Connect(), cancellationToken);

            // A rejected host key makes Connect throw, so that case ends in the catch below and
            // also yields false.
            if (!_sshClient.IsConnected)
            {
                _logger.Warning("Failed to connect to {IP}", _target.IpAddress);
                return false;
            }

            // Create shell stream for interactive commands (larger buffer for config output)
            _shellStream = _sshClient.CreateShellStream("xterm", 200, 50, 800, 600, 65536);

            // Wait for initial prompt
            await WaitForPromptAsync(_profile.CommandPrompt, cancellationToken);

            _logger.Information("Connected to {IP}", _target.IpAddress);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is reported as false here rather than thrown.
            _logger.Error(ex, "Failed to connect to {IP}: {Error}", _target.IpAddress, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Enter enable/privileged mode if supported.
    /// </summary>
    public async Task<bool> EnterEnableModeAsync(CancellationToken cancellationToken = default)
    {
        // The profile has no enable step, which counts as success.
        if (string.IsNullOrEmpty(_profile.EnableCommand))
            return true;

        try
        {
            _logger.Debug("Entering enable mode on {IP}", _target.IpAddress);
            
            await SendCommandAsync(_profile.EnableCommand, cancellationToken);
            
            // Some devices prompt for password
            var response = await WaitForPatternAsync(_profile.EnablePrompt, 5, cancellationToken);
            
            // WaitForPatternAsync returns whatever it read even on timeout, so the match is
            // checked again here. A device that never asks for a password makes this wait last
            // about 5 seconds past its last output, and no password is sent.
            if (!string.IsNullOrEmpty(response) && Regex.IsMatch(response, _profile.EnablePrompt, RegexOptions.Multiline))
            {
                // An empty enable password falls back to the login password.
                var enablePassword = !string.IsNullOrEmpty(_target.EnablePassword) 
                    ? _target.EnablePassword 
                    : _target.Password;
                await SendCommandAsync(enablePassword, cancellationToken);
                await WaitForPromptAsync(_profile.CommandPrompt, cancellationToken);
            }

            // True means no exception was thrown; a rejected enable password is not detected here.
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to enter enable mode on {IP}", _target.IpAddress);
            return false;
        }
    }

    /// <summary>
    /// Disable terminal paging.
    /// </summary>
    public async Task<bool> DisablePagingAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_profile.DisablePaging))
            return true;

        try
        {
            _logger.Debug("Disabling paging on {IP}", _target.IpAddress);
            
            // FortiGate's entry becomes three commands, and each waits for the prompt before the
            // next is sent. Trim drops a stray '\r', and blank entries are skipped.
            foreach (var cmd in _profile.DisablePaging.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(cmd))
                {
                    await SendCommandAsync(cmd.Trim(), cancellationToken);
                    await WaitForPromptAsync(_profile.CommandPrompt, cancellationToken);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to disable paging on {IP}", _target.IpAddress);
            return false;
        }
    }

    /// <summary>
    /// Get the running configuration.
    /// </summary>
    public async Task<string> GetRunningConfigAsync(CancellationToken cancellationToken = default)
    {
        return await ExecuteCommandAsync(_profile.ShowRunningConfig, cancellationToken);
    }

    /// <summary>
    /// Get the startup configuration.
    /// </summary>
    public async Task<string> GetStartupConfigAsync(CancellationToken cancellationToken = default)
    {
        return await ExecuteCommandAsync(_profile.ShowStartupConfig, cancellationToken);
    }

    /// <summary>
    /// Get device version/model info.
    /// </summary>
    public async Task<string> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        return await ExecuteCommandAsync(_profile.ShowVersion, cancellationToken);
    }

    /// <summary>
    /// Execute a command and return output.
    /// </summary>
    public async Task<string> ExecuteCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        // Throws before ConnectAsync succeeds or after Disconnect.
        if (_shellStream == null || !IsConnected)
            throw new InvalidOperationException("Not connected to device");

        try
        {
            _logger.Debug("Executing command on {IP}: {Command}", _target.IpAddress, command);

            // Clear buffer
            if (_shellStream.DataAvailable)
                _shellStream.Read();

            await SendCommandAsync(command, cancellationToken);
            
            // The output still holds the echoed command and the trailing prompt, which CleanOutput
            // removes. After a timeout, the partial output is cleaned and returned without an
            // exception.
            var output = await WaitForPromptAsync(_profile.CommandPrompt, cancellationToken);
            
            // Clean up output
            return CleanOutput(output, command);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Command execution failed on {IP}: {Command}", _target.IpAddress, command);
            // Unlike the mode helpers, command failures are logged and then rethrown to the
            // caller.
            throw;
        }
    }

    private async Task SendCommandAsync(string command, CancellationToken cancellationToken)
    {
        if (_shellStream == null)
            throw new InvalidOperationException("Shell stream not initialized");

        // Each command is ended with a bare '\n' and sent as UTF-8.
        var data = Encoding.UTF8.GetBytes(command + "\n");
        await _shellStream.WriteAsync(data, 0, data.Length, cancellationToken);
        await _shellStream.FlushAsync(cancellationToken);
    }

    private async Task<string> WaitForPromptAsync(string promptPattern, CancellationToken cancellationToken)
    {
        return await WaitForPatternAsync(promptPattern, CommandTimeoutSeconds, cancellationToken);
    }

    private async Task<string> WaitForPatternAsync(string pattern, int timeoutSeconds, CancellationToken cancellationToken)
    {
        if (_shellStream == null)
            throw new InvalidOperationException("Shell stream not initialized");

        var output = new StringBuilder();
        // Multiline lets $ in prompt patterns match at a line end.
        var regex = new Regex(pattern, RegexOptions.Multiline);
        var buffer = new byte[16384];  // Larger buffer for config chunks
        var lastDataReceived = DateTime.Now;
        // The prompt is tested only after 200 ms without new data. A last line that merely looks
        // like a prompt while output is still arriving is therefore not taken as the end.
        const int quietPeriodMs = 200;

        // The wait counts from the last data, so output that keeps coming is read to its end.
        while (DateTime.Now < lastDataReceived.AddSeconds(timeoutSeconds) && !cancellationToken.IsCancellationRequested)
        {
            if (_shellStream.DataAvailable)
            {
                var bytesRead = await _shellStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                if (bytesRead > 0)
                {
                    var chunk = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    output.Append(chunk);
                    lastDataReceived = DateTime.Now;
                }
            }
            else
            {
                var timeSinceLastData = (DateTime.Now - lastDataReceived).TotalMilliseconds;
                
                // Check if prompt is in output and we've had a quiet period
                if (timeSinceLastData > quietPeriodMs && output.Length > 0)
                {
                    var currentOutput = output.ToString();
                    // Only the last line can be the prompt; an earlier line that ends like one is output.
                    if (regex.IsMatch(StripAnsiEscapes(currentOutput).Split('\n').Last()))
                    {
                        // Returns the raw text, escapes included; stripping serves only the prompt
                        // test.
                        return currentOutput;
                    }
                }

                // Polls every 10 ms while no data is waiting.
                await Task.Delay(10, cancellationToken);
            }
        }

        // Cancellation ends the wait with an exception, while a plain timeout does not.
        if (cancellationToken.IsCancellationRequested)
            throw new OperationCanceledException();

        _logger.Warning("Timeout waiting for pattern on {IP}. Pattern: {Pattern}", _target.IpAddress, pattern);
        // Partial, possibly empty output; callers cannot tell it from a match except by the log
        // entry.
        return output.ToString();
    }

    /// <summary>
    /// Strip ANSI escape sequences from text.
    /// These terminal control codes interfere with output comparison and diff analysis.
    /// </summary>
    private static string StripAnsiEscapes(string text)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        
        // Comprehensive ANSI escape sequence removal
        // ESC[ = ESC [ (CSI - Control Sequence Introducer)
        // Pattern breakdown:
        // \x1b\[ - ESC [ (start)
        // [0-9;?]* - parameters (numbers, semicolons, question marks for private modes)
        // [A-Za-z] - command character (letters indicate end of sequence)
        
        // Remove CSI sequences: ESC [ params letter
        text = Regex.Replace(text, @"\x1b\[[0-9;?]*[A-Za-z]", "");
        
        // Remove character set selection: ESC ( or ESC ) followed by character
        text = Regex.Replace(text, @"\x1b[()][A-B012]", "");
        
        // Remove other ESC sequences (ESC followed by single char or two chars)
        text = Regex.Replace(text, @"\x1b[=>NODHM78]", "");  // Cursor save/restore, etc.
        
        // Remove DEC private mode sequences
        text = Regex.Replace(text, @"\x1b.", "");  // Catch any remaining ESC + char
        
        // Remove orphaned bracket sequences (when ESC was already stripped)
        text = Regex.Replace(text, @"\[\d+;\d+H", "");  // [row;colH cursor position
        text = Regex.Replace(text, @"\[\?25[hl]", "");  // [?25h/[?25l show/hide cursor
        text = Regex.Replace(text, @"\[\d+;\d+r", "");  // [top;bottomr scroll region
        text = Regex.Replace(text, @"\[2K", "");        // [2K clear line
        text = Regex.Replace(text, @"\[0H", "");        // [0H cursor home
        text = Regex.Replace(text, @"\[\d+[A-Za-z]", ""); // Any remaining [nX sequences
        
        return text;
    }

    /// <summary>
    /// Keeps the lines after the first one that contains the command text and drops the echo line
    /// itself. For "sw1#show version", "Cisco IOS ...", "sw1#" the result is "Cisco IOS ...". If no
    /// line contains the command, the result is empty.
    /// </summary>
    private string CleanOutput(string output, string command)
    {
        // Strip ANSI escape sequences FIRST before any other processing
        output = StripAnsiEscapes(output);
        
        var lines = output.Split('\n');
        var cleaned = new StringBuilder();
        bool foundCommand = false;

        for (int i = 0; i < lines.Length; i++)
        {
            // Removes the '\r' of CRLF line ends; AppendLine then writes the platform's newline.
            var line = lines[i].TrimEnd('\r');

            // Skip lines before the command echo
            if (!foundCommand)
            {
                if (line.TrimStart().Contains(command))
                    foundCommand = true;
                continue;
            }

            // Skip the prompt at the end; an earlier line that ends like a prompt is configuration.
            if (i == lines.Length - 1 && Regex.IsMatch(line.TrimStart(), _profile.CommandPrompt))
                continue;

            // NOTE: Do NOT strip ! markers or end lines - they're legitimate Cisco config output!
            // Cisco IOS uses ! as config section dividers
            
            cleaned.AppendLine(line);
        }

        // Trailing blank lines and whitespace are dropped.
        return cleaned.ToString().TrimEnd();
    }

    public void Disconnect()
    {
        try
        {
            if (_shellStream != null)
            {
                try
                {
                    // Sending the exit command is best effort; a dead link must not stop the
                    // disposal below.
                    _shellStream.WriteLine(_profile.ExitCommand);
                }
                catch { }
                // The shell stream is released before the client it runs on.
                _shellStream.Dispose();
                _shellStream = null;
            }

            if (_sshClient != null)
            {
                if (_sshClient.IsConnected)
                    _sshClient.Disconnect();
                _sshClient.Dispose();
                _sshClient = null;
            }

            _logger.Information("Disconnected from {IP}", _target.IpAddress);
        }
        catch (Exception ex)
        {
            // Errors are logged and never thrown, so Dispose cannot fail.
            _logger.Warning(ex, "Error during disconnect from {IP}", _target.IpAddress);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing. Disconnect itself may run again, since it nulls both
        // fields.
        if (!_disposed)
        {
            Disconnect();
            _disposed = true;
        }
    }
}
