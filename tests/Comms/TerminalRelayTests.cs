using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ValbeNia.Comms;

namespace ValbeNia.Tests;

/// <summary>
/// Terminals opened by the portal stand-in's user (127.0.0.1:5182) and relayed by the agent to the
/// local sshd (account valbetest, made by .ci/run).
/// </summary>
public class TerminalRelayTests : IDisposable
{
    private readonly PortalFixture _portal = new(5182);
    private readonly HttpClient _user = new();
    private readonly ConcurrentQueue<string> _log = new();
    private readonly CloudClient _client;
    private readonly TerminalRelay _relay;

    public TerminalRelayTests()
    {
        _client = _portal.Client();
        // Commands reach the relay only through HandleCommands, called by hand in OpenAsync.
        _relay = new TerminalRelay(_client, new TerminalManager(Serilog.Core.Logger.None), Serilog.Core.Logger.None);
        // A concurrent queue, since Log may be raised off the test thread.
        _relay.Log += (_, line) => _log.Enqueue(line);
    }

    public void Dispose()
    {
        _relay.Stop();
        _portal.Dispose();
    }

    private string Url(string path) => $"http://127.0.0.1:{_portal.Port}/stub/terminal/{path}";

    /// <summary>
    /// The portal user opens a terminal; the agent picks it up from its next heartbeat.
    /// </summary>
    private async Task<string> OpenAsync(string password = "ValbeTest1!")
    {
        // In the $$ raw string, single braces stay literal JSON and {{password}} interpolates. The
        // password is not escaped, so it must not contain quotes or backslashes.
        var request = $$"""{"ip_address":"127.0.0.1","port":22,"protocol":"ssh","username":"valbetest","password":"{{password}}"}""";
        var response = await _user.PostAsync(Url("open"), new StringContent(request));
        // The response body is the new session's id.
        var sessionId = await response.Content.ReadAsStringAsync();
        // The open command reaches the agent only in a heartbeat response.
        _relay.HandleCommands((await _client.SendHeartbeatAsync()).PendingCommands!);
        return sessionId;
    }

    private async Task<string> WaitForOutputAsync(string sessionId, string pattern)
    {
        var output = "";
        // Up to 100 polls, 200 ms apart: about 20 seconds.
        for (var i = 0; i < 100 && !Regex.IsMatch(output, pattern); i++)
        {
            await Task.Delay(200);
            // Each answer replaces the output rather than adding to it, so the pattern is matched
            // against the latest answer only.
            output = await _user.GetStringAsync(Url(sessionId + "/output"));
        }
        // JsonConvert.ToString quotes and escapes the output, so control characters are visible in
        // the failure message.
        Assert.True(Regex.IsMatch(output, pattern), JsonConvert.ToString(output));
        return output;
    }

    [Fact]
    public async Task DeviceEndingTheShell_ClosesTheSessionAtThePortal()
    {
        var sessionId = await OpenAsync();

        // Here the shell itself exits; the portal does not close the session.
        await _user.PostAsync(Url(sessionId + "/input"), new StringContent("exit\n"));

        await WaitForOutputAsync(sessionId, @"\[session closed\]");
        // The relay logs the end after its last exchange with the portal.
        for (var i = 0; i < 50 && !_log.Any(line => line.Contains("device ended the session")); i++)
            await Task.Delay(100);
        Assert.Contains(_log, line => line.Contains("device ended the session"));
    }

    [Fact]
    public async Task RefusedLogin_IsShownToThePortalUser()
    {
        var sessionId = await OpenAsync("wrong-password");

        var output = await WaitForOutputAsync(sessionId, @"\[session closed\]");

        Assert.Contains("Could not connect to 127.0.0.1:22", output);
    }

    [Fact]
    public async Task TelnetSession_RefusesOptionsAndKeepsThemOutOfTheOutput()
    {
        // Port 0 lets the OS choose a free port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var manager = new TerminalManager(Serilog.Core.Logger.None);
        // Accepting starts before OpenAsync, so the session's connect is picked up.
        var accept = listener.AcceptTcpClientAsync();
        using var session = await manager.OpenAsync("t1", "telnet", "127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "", "");
        using var device = await accept;
        var stream = device.GetStream();

        // 10 bytes: the 3 option bytes plus the 7 of "login: ".
        stream.Write(new byte[] { 255, 253, 1 }.Concat(Encoding.ASCII.GetBytes("login: ")).ToArray(), 0, 10); // IAC DO ECHO
        var answer = new byte[3];
        // Read throws after 5 seconds instead of hanging if no answer comes.
        stream.ReadTimeout = 5000;
        // Read can return fewer bytes than asked for, so this loops until all three arrive.
        for (var read = 0; read < 3;)
            read += stream.Read(answer, read, 3 - read);

        Assert.Equal(new byte[] { 255, 252, 1 }, answer); // IAC WONT ECHO
        var output = "";
        // Polls up to 50 times, 50 ms apart, until the 7 characters of "login: " arrive; the
        // option bytes must not appear among them.
        for (var i = 0; i < 50 && output.Length < 7; i++, await Task.Delay(50))
            output += session.TakeOutput();
        Assert.Equal("login: ", output);
        listener.Stop();
    }
}
