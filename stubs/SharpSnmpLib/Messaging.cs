// Replacement for Lextm.SharpSnmpLib (not served by NuGet here): SNMP messages over UDP - v1/v2c
// community messages (RFC 1157, RFC 3416) and SNMPv3 messages with USM (RFC 3412, RFC 3414), v2c
// GET and GETBULK walks, engine discovery and trap parsing; only what the project's callers use.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>
/// How far a walk goes: to the end of the MIB, or only within the subtree of the start OID.
/// </summary>
public enum WalkMode
{
    Default,
    WithinSubtree
}

/// <summary>
/// No answer from the agent within the timeout.
/// </summary>
public sealed class TimeoutException(string message) : Exception(message)
{
}

/// <summary>
/// A received SNMP message.
/// </summary>
public interface ISnmpMessage
{
    /// <summary>The PDU the message carries (decrypted for SNMPv3 authPriv).</summary>
    ISnmpPdu Pdu();
}

/// <summary>
/// Synchronous SNMP operations and the id counters.
/// </summary>
public static class Messenger
{
    private static int _messageId = new Random().Next(1, 1 << 30);
    private static int _requestId = new Random().Next(1, 1 << 30);

    public static int NextMessageId => Interlocked.Increment(ref _messageId);

    public static int NextRequestId => Interlocked.Increment(ref _requestId);

    /// <summary>msgMaxSize sent in SNMPv3 requests (largest UDP payload).</summary>
    public static int MaxMessageSize => 65507;

    /// <summary>
    /// v1/v2c GET. Throws <see cref="TimeoutException"/> when nothing answers (as with a wrong
    /// community) and <see cref="InvalidOperationException"/> on a non-zero error-status.
    /// </summary>
    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
    {
        var pdu = Exchange(version, endpoint, community, new CommonPdu(SnmpType.GetRequestPdu, NextRequestId, 0, 0, variables), timeout);
        return pdu.Variables;
    }

    /// <summary>
    /// v2c walk with GETBULK requests from <paramref name="table"/>, adding the rows to
    /// <paramref name="list"/>; returns the number of rows added. Ends at endOfMibView or, in
    /// <see cref="WalkMode.WithinSubtree"/>, at the first OID outside the table.
    /// </summary>
    public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName,
        ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode,
        IPrivacyProvider? privacy, ISnmpMessage? report)
    {
        if (version != VersionCode.V2)
            throw new NotSupportedException("BulkWalk is implemented for SNMP v2c only");
        var prefix = table + ".";
        var next = table;
        var count = 0;
        while (true)
        {
            var request = new CommonPdu(SnmpType.GetBulkRequestPdu, NextRequestId, 0, maxRepetitions, new List<Variable> { new(next) });
            var rows = Exchange(version, endpoint, community, request, timeout).Variables;
            if (rows.Count == 0)
                return count;
            foreach (var row in rows)
            {
                if (row.Data.TypeCode == SnmpType.EndOfMibView
                    || (mode == WalkMode.WithinSubtree && !row.Id.ToString().StartsWith(prefix)))
                    return count;
                list.Add(row);
                count++;
            }
            var last = rows[rows.Count - 1].Id;
            if (last.ToString() == next.ToString())
                return count;
            next = last;
        }
    }

    /// <summary>An SNMPv3 engine discovery request (empty engine ID and user, reportable).</summary>
    public static Discovery GetNextDiscovery(SnmpType type) =>
        new(SnmpMessage.V3(NextMessageId, MaxMessageSize, OctetString.Empty, null,
            new CommonPdu(type, NextRequestId, 0, 0, new List<Variable>())));

    private static ISnmpPdu Exchange(VersionCode version, IPEndPoint endpoint, OctetString community, CommonPdu pdu, int timeout)
    {
        if (version == VersionCode.V3)
            throw new NotSupportedException("SNMPv3 goes through GetRequestMessage/GetBulkRequestMessage");
        var request = new SnmpMessage { Version = version, Community = community.GetRaw(), Body = pdu };
        var response = Transport.Exchange(request.Encode(null), endpoint, timeout, null,
            m => m.Body is CommonPdu p && p.RequestId == pdu.RequestId).Pdu();
        if (response.ErrorStatus.ToInt32() != 0)
            throw new InvalidOperationException($"SNMP error-status {response.ErrorStatus} from {endpoint}");
        return response;
    }
}

/// <summary>
/// SNMPv3 engine discovery: its response is the report carrying the agent's engine ID, boots and time.
/// </summary>
public sealed class Discovery
{
    private readonly SnmpMessage _message;

    internal Discovery(SnmpMessage message) => _message = message;

    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) =>
        Transport.Exchange(_message.Encode(new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance)),
            receiver, timeout, null, m => m.MessageId == _message.MessageId);
}

/// <summary>
/// SNMPv3 GET request.
/// </summary>
public sealed class GetRequestMessage
{
    private readonly SnmpMessage _message;
    private readonly IPrivacyProvider _privacy;

    /// <param name="report">A message from the agent (discovery report or earlier response) giving its engine ID, boots and time.</param>
    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
    {
        if (version != VersionCode.V3)
            throw new NotSupportedException("GetRequestMessage is implemented for SNMPv3 only");
        _privacy = privacy;
        _message = SnmpMessage.V3(messageId, maxMessageSize, userName, report as SnmpMessage,
            new CommonPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables));
    }

    /// <summary>Sends the request and returns the response or report; throws <see cref="TimeoutException"/>.</summary>
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) =>
        Transport.Exchange(_message.Encode(_privacy), receiver, timeout, _privacy, m => m.MessageId == _message.MessageId);
}

/// <summary>
/// SNMPv3 GETBULK request.
/// </summary>
public sealed class GetBulkRequestMessage
{
    private readonly SnmpMessage _message;
    private readonly IPrivacyProvider _privacy;

    /// <param name="report">A message from the agent (discovery report or earlier response) giving its engine ID, boots and time.</param>
    public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName,
        int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize,
        ISnmpMessage? report)
    {
        if (version != VersionCode.V3)
            throw new NotSupportedException("GetBulkRequestMessage is implemented for SNMPv3 only");
        _privacy = privacy;
        _message = SnmpMessage.V3(messageId, maxMessageSize, userName, report as SnmpMessage,
            new CommonPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables));
    }

    /// <summary>Sends the request and returns the response or report; throws <see cref="TimeoutException"/>.</summary>
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) =>
        Transport.Exchange(_message.Encode(_privacy), receiver, timeout, _privacy, m => m.MessageId == _message.MessageId);
}

/// <summary>
/// Parses received datagrams (traps).
/// </summary>
public static class MessageFactory
{
    /// <summary>
    /// Parses the SNMP message in a datagram. The registry holds no users, so encrypted SNMPv3
    /// messages throw.
    /// </summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, UserRegistry registry) =>
        buffer.Length == 0 ? new List<ISnmpMessage>() : new List<ISnmpMessage> { SnmpMessage.Parse(buffer, null) };
}

/// <summary>
/// Sends one request datagram and waits for the matching answer.
/// </summary>
internal static class Transport
{
    public static SnmpMessage Exchange(byte[] request, IPEndPoint receiver, int timeout, IPrivacyProvider? privacy, Func<SnmpMessage, bool> matches)
    {
        using var udp = new UdpClient(receiver.AddressFamily);
        udp.Send(request, request.Length, receiver);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var remaining = timeout - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0 || !udp.Client.Poll(remaining * 1000, SelectMode.SelectRead))
                throw new TimeoutException($"No SNMP response from {receiver} within {timeout} ms");
            IPEndPoint? from = null;
            var data = udp.Receive(ref from);
            var message = SnmpMessage.Parse(data, privacy);
            if (matches(message))
                return message;
        }
    }
}

/// <summary>
/// An SNMP message: v1/v2c (version, community, PDU) or v3 (RFC 3412 header, USM security
/// parameters, scoped PDU, possibly encrypted).
/// </summary>
internal sealed class SnmpMessage : ISnmpMessage
{
    private const byte FlagAuth = 1, FlagPriv = 2, FlagReportable = 4;

    public VersionCode Version;
    public byte[] Community = Array.Empty<byte>();
    public ISnmpPdu Body = null!;

    // SNMPv3 fields
    public int MessageId;
    public int MaxSize;
    public byte[] EngineId = Array.Empty<byte>();
    public int EngineBoots;
    public int EngineTime;
    public byte[] UserName = Array.Empty<byte>();
    public SnmpMessage? Report;
    public long ReceivedAt = Stopwatch.GetTimestamp();

    public ISnmpPdu Pdu() => Body;

    public static SnmpMessage V3(int messageId, int maxSize, OctetString userName, SnmpMessage? report, CommonPdu pdu)
    {
        return new SnmpMessage
        {
            Version = VersionCode.V3,
            MessageId = messageId,
            MaxSize = maxSize,
            UserName = userName.GetRaw(),
            Report = report,
            Body = pdu
        };
    }

    public byte[] Encode(IPrivacyProvider? privacy)
    {
        var pdu = ((CommonPdu)Body).ToBytes();
        if (Version != VersionCode.V3)
            return Ber.Tlv(SnmpType.Sequence, new Integer32((int)Version).ToBytes(), new OctetString(Community).ToBytes(), pdu);

        var usmPrivacy = privacy as IUsmPrivacy;
        var usm = (usmPrivacy?.Auth as IUsmAuthentication)?.Usm;
        var cipher = usm == null ? null : usmPrivacy!.Cipher;

        // The agent's engine ID, boots and time as this side currently knows them (RFC 3414 2.3).
        var engineId = Report?.EngineId ?? Array.Empty<byte>();
        var boots = Report?.EngineBoots ?? 0;
        var time = Report == null ? 0
            : Report.EngineTime + (int)((Stopwatch.GetTimestamp() - Report.ReceivedAt) / Stopwatch.Frequency);

        var scoped = Ber.Tlv(SnmpType.Sequence, new OctetString(engineId).ToBytes(), OctetString.Empty.ToBytes(), pdu);
        var privParams = Array.Empty<byte>();
        var data = cipher == null ? scoped : new OctetString(cipher.Encrypt(scoped, engineId, boots, time, out privParams)).ToBytes();
        var flags = (byte)(FlagReportable | (usm != null ? FlagAuth : 0) | (cipher != null ? FlagPriv : 0));

        byte[] Build(byte[] authParams) => Ber.Tlv(SnmpType.Sequence,
            new Integer32(3).ToBytes(),
            Ber.Tlv(SnmpType.Sequence, new Integer32(MessageId).ToBytes(), new Integer32(MaxSize).ToBytes(),
                new OctetString(new[] { flags }).ToBytes(), new Integer32(3).ToBytes()),
            Ber.Tlv(SnmpType.OctetString, Ber.Tlv(SnmpType.Sequence,
                new OctetString(engineId).ToBytes(), new Integer32(boots).ToBytes(), new Integer32(time).ToBytes(),
                new OctetString(UserName).ToBytes(), new OctetString(authParams).ToBytes(), new OctetString(privParams).ToBytes())),
            data);

        if (usm == null)
            return Build(Array.Empty<byte>());
        // The digest is computed over the whole message with its own field zeroed (RFC 3414 6.3.1).
        return Build(usm.Sign(Build(new byte[usm.DigestLength]), engineId));
    }

    /// <summary>
    /// Decodes a message; for SNMPv3 checks the digest and decrypts with the given provider's keys.
    /// </summary>
    public static SnmpMessage Parse(byte[] buffer, IPrivacyProvider? privacy)
    {
        var offset = 0;
        Ber.Expect(SnmpType.Sequence, buffer, ref offset, out var position, out _);
        var message = new SnmpMessage { Version = (VersionCode)Ber.ReadInteger(buffer, ref position) };
        if (message.Version != VersionCode.V3)
        {
            message.Community = Ber.ReadOctets(buffer, ref position);
            message.Body = Ber.ReadPdu(buffer, ref position);
            return message;
        }

        Ber.Expect(SnmpType.Sequence, buffer, ref position, out var header, out _);
        message.MessageId = (int)Ber.ReadInteger(buffer, ref header);
        message.MaxSize = (int)Ber.ReadInteger(buffer, ref header);
        var flags = Ber.ReadOctets(buffer, ref header).FirstOrDefault();

        Ber.Expect(SnmpType.OctetString, buffer, ref position, out var security, out _);
        Ber.Expect(SnmpType.Sequence, buffer, ref security, out var usmField, out _);
        message.EngineId = Ber.ReadOctets(buffer, ref usmField);
        message.EngineBoots = (int)Ber.ReadInteger(buffer, ref usmField);
        message.EngineTime = (int)Ber.ReadInteger(buffer, ref usmField);
        message.UserName = Ber.ReadOctets(buffer, ref usmField);
        Ber.Expect(SnmpType.OctetString, buffer, ref usmField, out var authOffset, out var authLength);
        var privParams = Ber.ReadOctets(buffer, ref usmField);

        var usmPrivacy = privacy as IUsmPrivacy;
        var usm = (usmPrivacy?.Auth as IUsmAuthentication)?.Usm;
        if ((flags & FlagAuth) != 0 && usm != null)
        {
            var received = Ber.Slice(buffer, authOffset, authLength);
            var zeroed = (byte[])buffer.Clone();
            Array.Clear(zeroed, authOffset, authLength);
            if (!usm.Sign(zeroed, message.EngineId).SequenceEqual(received))
                throw new InvalidOperationException("SNMPv3 message failed authentication (wrong digest)");
        }

        var scoped = buffer;
        var scopedOffset = position;
        if ((flags & FlagPriv) != 0)
        {
            var cipher = usmPrivacy?.Cipher;
            if (cipher == null)
                throw new FormatException("Encrypted SNMPv3 message and no privacy key for its user");
            scoped = cipher.Decrypt(Ber.ReadOctets(buffer, ref position), message.EngineId, message.EngineBoots, message.EngineTime, privParams);
            scopedOffset = 0;
        }
        Ber.Expect(SnmpType.Sequence, scoped, ref scopedOffset, out var pduField, out _);
        Ber.ReadOctets(scoped, ref pduField); // contextEngineID
        Ber.ReadOctets(scoped, ref pduField); // contextName
        message.Body = Ber.ReadPdu(scoped, ref pduField);
        return message;
    }
}
