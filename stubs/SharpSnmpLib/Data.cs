// Replacement for Lextm.SharpSnmpLib (not served by NuGet here): SNMP data types, variable bindings
// and PDUs with their BER encoding (RFC 1157, RFC 3416), only what the project's callers use.
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// BER tags of the SNMP data types and PDUs (RFC 1157, RFC 3416).
/// </summary>
public enum SnmpType
{
    Integer32 = 0x02,
    OctetString = 0x04,
    Null = 0x05,
    ObjectIdentifier = 0x06,
    Sequence = 0x30,
    IPAddress = 0x40,
    Counter32 = 0x41,
    Gauge32 = 0x42,
    TimeTicks = 0x43,
    Opaque = 0x44,
    Counter64 = 0x46,
    NoSuchObject = 0x80,
    NoSuchInstance = 0x81,
    EndOfMibView = 0x82,
    GetRequestPdu = 0xA0,
    GetNextRequestPdu = 0xA1,
    ResponsePdu = 0xA2,
    SetRequestPdu = 0xA3,
    TrapV1Pdu = 0xA4,
    GetBulkRequestPdu = 0xA5,
    InformRequestPdu = 0xA6,
    TrapV2Pdu = 0xA7,
    ReportPdu = 0xA8
}

/// <summary>
/// SNMP message version field: v1 = 0, v2c = 1, v3 = 3.
/// </summary>
public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3
}

/// <summary>
/// A value carried in a variable binding.
/// </summary>
public interface ISnmpData
{
    /// <summary>BER tag of the value.</summary>
    SnmpType TypeCode { get; }

    /// <summary>BER encoding (tag, length, contents).</summary>
    byte[] ToBytes();
}

/// <summary>
/// OBJECT IDENTIFIER in dotted form.
/// </summary>
public sealed class ObjectIdentifier : ISnmpData
{
    private readonly uint[] _ids;

    public ObjectIdentifier(string text) => _ids = text.Trim('.').Split('.').Select(uint.Parse).ToArray();

    internal ObjectIdentifier(uint[] ids) => _ids = ids;

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;

    public byte[] ToBytes()
    {
        var body = new List<byte>();
        var ids = _ids.Length >= 2 ? _ids : new uint[] { 0, 0 };
        // The first two arcs share one sub-identifier (X.690 8.19.4).
        Ber.WriteBase128(body, ids[0] * 40 + ids[1]);
        for (var i = 2; i < ids.Length; i++)
            Ber.WriteBase128(body, ids[i]);
        return Ber.Tlv(SnmpType.ObjectIdentifier, body.ToArray());
    }

    internal static ObjectIdentifier Decode(byte[] buffer, int offset, int length)
    {
        var ids = new List<uint>();
        uint value = 0;
        for (var i = offset; i < offset + length; i++)
        {
            value = (value << 7) | (uint)(buffer[i] & 0x7F);
            if ((buffer[i] & 0x80) != 0) continue;
            if (ids.Count == 0)
            {
                var first = Math.Min(value / 40, 2);
                ids.Add(first);
                ids.Add(value - first * 40);
            }
            else
            {
                ids.Add(value);
            }
            value = 0;
        }
        return new ObjectIdentifier(ids.ToArray());
    }

    public override string ToString() => string.Join(".", _ids);
}

/// <summary>
/// OCTET STRING: raw bytes, printed as UTF-8 text.
/// </summary>
public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;

    /// <summary>The empty string (e.g. the default context name).</summary>
    public static readonly OctetString Empty = new(Array.Empty<byte>());

    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text);

    internal OctetString(byte[] raw) => _raw = raw;

    public SnmpType TypeCode => SnmpType.OctetString;

    /// <summary>The bytes of the string.</summary>
    public byte[] GetRaw() => _raw;

    public byte[] ToBytes() => Ber.Tlv(SnmpType.OctetString, _raw);

    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

/// <summary>
/// INTEGER (32-bit signed).
/// </summary>
public sealed class Integer32 : ISnmpData
{
    private readonly int _value;

    public Integer32(int value) => _value = value;

    public SnmpType TypeCode => SnmpType.Integer32;

    public int ToInt32() => _value;

    public byte[] ToBytes() => Ber.Tlv(SnmpType.Integer32, Ber.SignedBytes(_value));

    public override string ToString() => _value.ToString();
}

/// <summary>
/// Counter32, Gauge32, TimeTicks and Counter64 (unsigned numbers, printed as plain digits).
/// </summary>
internal sealed class UnsignedNumber(SnmpType type, ulong value) : ISnmpData
{
    public SnmpType TypeCode => type;

    public byte[] ToBytes() => Ber.Tlv(type, Ber.UnsignedBytes(value));

    public override string ToString() => value.ToString();
}

/// <summary>
/// IpAddress: four octets printed in dotted form.
/// </summary>
internal sealed class IpAddressData(byte[] raw) : ISnmpData
{
    public SnmpType TypeCode => SnmpType.IPAddress;

    public byte[] ToBytes() => Ber.Tlv(SnmpType.IPAddress, raw);

    public override string ToString() => raw.Length == 4 ? new IPAddress(raw).ToString() : BitConverter.ToString(raw);
}

/// <summary>
/// Values without contents: NULL and the v2 exceptions noSuchObject, noSuchInstance and
/// endOfMibView; also any other tag this library does not know (kept as raw contents).
/// </summary>
internal sealed class OtherData(SnmpType type, byte[] raw) : ISnmpData
{
    public SnmpType TypeCode => type;

    public byte[] ToBytes() => Ber.Tlv(type, raw);

    public override string ToString() => raw.Length == 0 ? type.ToString() : BitConverter.ToString(raw);
}

/// <summary>
/// A variable binding: an OID and its value.
/// </summary>
public sealed class Variable
{
    /// <summary>A binding with a NULL value, as sent in requests.</summary>
    public Variable(ObjectIdentifier id) : this(id, null!) { }

    public Variable(ObjectIdentifier id, ISnmpData data)
    {
        Id = id;
        Data = data ?? new OtherData(SnmpType.Null, Array.Empty<byte>());
    }

    public ObjectIdentifier Id { get; }

    public ISnmpData Data { get; }
}

/// <summary>
/// A protocol data unit.
/// </summary>
public interface ISnmpPdu
{
    /// <summary>BER tag of the PDU.</summary>
    SnmpType TypeCode { get; }

    /// <summary>error-status of a response (non-repeaters in a GetBulk request).</summary>
    Integer32 ErrorStatus { get; }

    /// <summary>The variable bindings.</summary>
    IList<Variable> Variables { get; }
}

/// <summary>
/// Every PDU with the common layout: request-id, error-status, error-index, variable bindings
/// (RFC 3416 section 3). GetBulk puts non-repeaters and max-repetitions in the two middle fields.
/// </summary>
internal sealed class CommonPdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables) : ISnmpPdu
{
    public SnmpType TypeCode => type;

    public int RequestId => requestId;

    public Integer32 ErrorStatus { get; } = new(errorStatus);

    public IList<Variable> Variables => variables;

    public byte[] ToBytes()
    {
        return Ber.Tlv(type,
            new Integer32(requestId).ToBytes(),
            new Integer32(errorStatus).ToBytes(),
            new Integer32(errorIndex).ToBytes(),
            Ber.EncodeVariables(variables));
    }
}

/// <summary>
/// SNMPv1 Trap-PDU (RFC 1157 section 4.1.6).
/// </summary>
public sealed class TrapV1Pdu : ISnmpPdu
{
    internal TrapV1Pdu(ObjectIdentifier enterprise, int generic, int specific, IList<Variable> variables)
    {
        Enterprise = enterprise;
        Generic = generic;
        Specific = specific;
        Variables = variables;
    }

    public SnmpType TypeCode => SnmpType.TrapV1Pdu;

    /// <summary>A v1 trap has no error-status; always 0.</summary>
    public Integer32 ErrorStatus { get; } = new(0);

    public IList<Variable> Variables { get; }

    /// <summary>sysObjectID of the sending agent.</summary>
    public ObjectIdentifier Enterprise { get; }

    /// <summary>generic-trap: 0 coldStart .. 5 egpNeighborLoss, 6 enterpriseSpecific.</summary>
    public int Generic { get; }

    /// <summary>specific-trap code.</summary>
    public int Specific { get; }
}

/// <summary>
/// BER (X.690) encoding and decoding of the SNMP subset.
/// </summary>
internal static class Ber
{
    public static byte[] Tlv(SnmpType tag, params byte[][] parts)
    {
        var length = parts.Sum(p => p.Length);
        var result = new List<byte>(length + 6) { (byte)tag };
        if (length < 0x80)
        {
            result.Add((byte)length);
        }
        else
        {
            var lengthBytes = BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0).ToArray();
            result.Add((byte)(0x80 | lengthBytes.Length));
            result.AddRange(lengthBytes);
        }
        foreach (var part in parts)
            result.AddRange(part);
        return result.ToArray();
    }

    public static byte[] SignedBytes(long value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        }
        while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
        return bytes.ToArray();
    }

    public static byte[] UnsignedBytes(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        }
        while (value != 0);
        if (bytes[0] >= 0x80) bytes.Insert(0, 0);
        return bytes.ToArray();
    }

    public static void WriteBase128(List<byte> output, uint value)
    {
        var start = output.Count;
        output.Add((byte)(value & 0x7F));
        while ((value >>= 7) != 0)
            output.Insert(start, (byte)(0x80 | (value & 0x7F)));
    }

    public static byte[] EncodeVariables(IEnumerable<Variable> variables) =>
        Tlv(SnmpType.Sequence, variables.Select(v => Tlv(SnmpType.Sequence, v.Id.ToBytes(), v.Data.ToBytes())).ToArray());

    /// <summary>Reads one TLV header at <paramref name="offset"/>; returns the tag and sets the contents' offset and length.</summary>
    public static SnmpType Read(byte[] buffer, ref int offset, out int contentOffset, out int length)
    {
        var tag = (SnmpType)buffer[offset++];
        int first = buffer[offset++];
        if (first < 0x80)
        {
            length = first;
        }
        else
        {
            length = 0;
            for (var i = 0; i < (first & 0x7F); i++)
                length = (length << 8) | buffer[offset++];
        }
        if (length < 0 || offset + length > buffer.Length)
            throw new FormatException("BER length beyond the end of the data");
        contentOffset = offset;
        offset += length;
        return tag;
    }

    /// <summary>Reads one TLV and checks its tag.</summary>
    public static void Expect(SnmpType tag, byte[] buffer, ref int offset, out int contentOffset, out int length)
    {
        var found = Read(buffer, ref offset, out contentOffset, out length);
        if (found != tag)
            throw new FormatException($"expected {tag}, found tag 0x{(int)found:X2}");
    }

    public static long ReadInteger(byte[] buffer, ref int offset)
    {
        Expect(SnmpType.Integer32, buffer, ref offset, out var start, out var length);
        return Signed(buffer, start, length);
    }

    public static byte[] ReadOctets(byte[] buffer, ref int offset)
    {
        Expect(SnmpType.OctetString, buffer, ref offset, out var start, out var length);
        return Slice(buffer, start, length);
    }

    public static byte[] Slice(byte[] buffer, int start, int length)
    {
        var result = new byte[length];
        Array.Copy(buffer, start, result, 0, length);
        return result;
    }

    private static long Signed(byte[] buffer, int start, int length)
    {
        long value = length > 0 && buffer[start] >= 0x80 ? -1 : 0;
        for (var i = start; i < start + length; i++)
            value = (value << 8) | buffer[i];
        return value;
    }

    public static ISnmpData ReadData(byte[] buffer, ref int offset)
    {
        var tag = Read(buffer, ref offset, out var start, out var length);
        switch (tag)
        {
            case SnmpType.Integer32:
                return new Integer32((int)Signed(buffer, start, length));
            case SnmpType.OctetString:
                return new OctetString(Slice(buffer, start, length));
            case SnmpType.ObjectIdentifier:
                return ObjectIdentifier.Decode(buffer, start, length);
            case SnmpType.IPAddress:
                return new IpAddressData(Slice(buffer, start, length));
            case SnmpType.Counter32:
            case SnmpType.Gauge32:
            case SnmpType.TimeTicks:
            case SnmpType.Counter64:
                ulong value = 0;
                for (var i = start; i < start + length; i++)
                    value = (value << 8) | buffer[i];
                return new UnsignedNumber(tag, value);
            default:
                return new OtherData(tag, Slice(buffer, start, length));
        }
    }

    public static List<Variable> ReadVariables(byte[] buffer, ref int offset)
    {
        Expect(SnmpType.Sequence, buffer, ref offset, out var position, out var length);
        var end = position + length;
        var variables = new List<Variable>();
        while (position < end)
        {
            Expect(SnmpType.Sequence, buffer, ref position, out var inner, out _);
            Expect(SnmpType.ObjectIdentifier, buffer, ref inner, out var oidStart, out var oidLength);
            var id = ObjectIdentifier.Decode(buffer, oidStart, oidLength);
            variables.Add(new Variable(id, ReadData(buffer, ref inner)));
        }
        return variables;
    }

    /// <summary>Decodes a PDU (any of the common layout, or a v1 trap).</summary>
    public static ISnmpPdu ReadPdu(byte[] buffer, ref int offset)
    {
        var tag = Read(buffer, ref offset, out var position, out _);
        if (tag == SnmpType.TrapV1Pdu)
        {
            Expect(SnmpType.ObjectIdentifier, buffer, ref position, out var oidStart, out var oidLength);
            var enterprise = ObjectIdentifier.Decode(buffer, oidStart, oidLength);
            ReadData(buffer, ref position); // agent-addr
            var generic = (int)ReadInteger(buffer, ref position);
            var specific = (int)ReadInteger(buffer, ref position);
            ReadData(buffer, ref position); // time-stamp
            return new TrapV1Pdu(enterprise, generic, specific, ReadVariables(buffer, ref position));
        }
        if ((int)tag < 0xA0 || (int)tag > 0xA8)
            throw new FormatException($"unknown PDU tag 0x{(int)tag:X2}");
        var requestId = (int)ReadInteger(buffer, ref position);
        var errorStatus = (int)ReadInteger(buffer, ref position);
        var errorIndex = (int)ReadInteger(buffer, ref position);
        return new CommonPdu(tag, requestId, errorStatus, errorIndex, ReadVariables(buffer, ref position));
    }
}
