using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Serilog;

namespace ValbeNia.Comms;

/// <summary>
/// Opens terminal sessions to devices (SSH with SSH.NET, Telnet over TCP) and holds them by
/// session id until they are closed.
/// </summary>
public class TerminalManager
{
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, TerminalSession> _sessions = new();

    public TerminalManager(ILogger? logger = null)
    {
        _logger = logger ?? Log.Logger;
    }

    /// <summary>
    /// Connects to the device with protocol "ssh" or "telnet" and starts reading its output;
    /// throws when the device cannot be reached or refuses the login.
    /// </summary>
    public async Task<TerminalSession> OpenAsync(string sessionId, string protocol, string host, int port,
        string username, string password, CancellationToken cancellationToken = default)
    {
        TerminalSession session;
        if (protocol.Equals("telnet", StringComparison.OrdinalIgnoreCase))
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host, port).WaitAsync(cancellationToken);
            }
            catch
            {
                tcp.Close();
                throw;
            }
            session = new TerminalSession(sessionId, tcp.GetStream(), tcp, telnet: true);
        }
        else
        {
            var ssh = new SshClient(host, port, username, password);
            try
            {
                await ssh.ConnectAsync(cancellationToken);
                session = new TerminalSession(sessionId, ssh.CreateShellStream("xterm", 80, 24, 800, 600, 4096), ssh, telnet: false);
            }
            catch
            {
                ssh.Dispose();
                throw;
            }
        }

        _sessions[sessionId] = session;
        _logger.Information("Terminal session {SessionId} opened ({Protocol} to {Host}:{Port})", sessionId, protocol, host, port);
        return session;
    }

    /// <summary>
    /// Ends the session and forgets it; an unknown id does nothing.
    /// </summary>
    public void Close(string sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var session))
        {
            session.Dispose();
            _logger.Information("Terminal session {SessionId} closed", sessionId);
        }
    }
}

/// <summary>
/// One open terminal: a background reader collects the device's output until the device ends
/// the connection; for Telnet, option requests are refused and left out of the output.
/// </summary>
public class TerminalSession : IDisposable
{
    private const byte Iac = 255;
    private const byte Dont = 254;
    private const byte Do = 253;
    private const byte Wont = 252;
    private const byte Will = 251;
    private const byte Sb = 250;
    private const byte Se = 240;

    private readonly Stream _stream;
    private readonly IDisposable _connection;
    private readonly bool _telnet;
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private readonly StringBuilder _output = new();

    public string SessionId { get; }

    /// <summary>
    /// False once the device ended the connection or the session was disposed.
    /// </summary>
    public bool IsOpen { get; private set; } = true;

    internal TerminalSession(string sessionId, Stream stream, IDisposable connection, bool telnet)
    {
        SessionId = sessionId;
        _stream = stream;
        _connection = connection;
        _telnet = telnet;
        new Thread(ReadLoop) { IsBackground = true, Name = "Terminal " + sessionId }.Start();
    }

    /// <summary>
    /// Sends text typed by the user to the device as it is.
    /// </summary>
    public void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Returns the output received since the last call, or an empty string.
    /// </summary>
    public string TakeOutput()
    {
        lock (_output)
        {
            var text = _output.ToString();
            _output.Clear();
            return text;
        }
    }

    private void ReadLoop()
    {
        var buffer = new byte[4096];
        var chars = new char[4097];
        try
        {
            int read;
            while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var length = _telnet ? StripTelnetCommands(buffer, read) : read;
                var count = _decoder.GetChars(buffer, 0, length, chars, 0);
                lock (_output)
                    _output.Append(chars, 0, count);
            }
        }
        catch (Exception)
        {
            // A read error means the connection is gone, as does the end of the stream.
        }
        IsOpen = false;
    }

    /// <summary>
    /// Removes Telnet commands from the data in place and answers every DO with WONT and every
    /// WILL with DONT; returns the length of the remaining data. A command split across two reads
    /// is not joined.
    /// </summary>
    private int StripTelnetCommands(byte[] data, int length)
    {
        var kept = 0;
        for (var i = 0; i < length; i++)
        {
            if (data[i] != Iac || i + 1 >= length)
            {
                data[kept++] = data[i];
                continue;
            }

            var command = data[++i];
            if (command == Iac)
                data[kept++] = Iac;
            else if (command is Do or Dont or Will or Wont && i + 1 < length)
            {
                var option = data[++i];
                if (command is Do or Will)
                    Send(new[] { Iac, command == Do ? Wont : Dont, option });
            }
            else if (command == Sb)
            {
                while (i + 1 < length && !(data[i] == Iac && data[i + 1] == Se))
                    i++;
                i++;
            }
        }
        return kept;
    }

    private void Send(byte[] bytes)
    {
        lock (_stream)
        {
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }
    }

    public void Dispose()
    {
        IsOpen = false;
        _stream.Dispose();
        _connection.Dispose();
    }
}
