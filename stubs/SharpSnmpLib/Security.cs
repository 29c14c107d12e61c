// Replacement for Lextm.SharpSnmpLib (not served by NuGet here): SNMPv3 User-based Security Model
// providers (RFC 3414 key localisation and HMAC authentication, RFC 7860 HMAC-SHA-2, DES-CBC from
// RFC 3414, AES-CFB from RFC 3826), only what the project's callers use.
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

/// <summary>
/// An SNMPv3 authentication protocol with its password.
/// </summary>
public interface IAuthenticationProvider
{
}

/// <summary>
/// An SNMPv3 privacy protocol with its password, bound to an authentication provider.
/// </summary>
public interface IPrivacyProvider
{
}

/// <summary>
/// SNMPv3 users for parsing incoming messages. Always empty here: only v1/v2c and unencrypted v3
/// messages parse.
/// </summary>
public sealed class UserRegistry
{
}

/// <summary>
/// No authentication (noAuthNoPriv).
/// </summary>
public sealed class DefaultAuthenticationProvider : IAuthenticationProvider, IUsmAuthentication
{
    public static DefaultAuthenticationProvider Instance { get; } = new();

    private DefaultAuthenticationProvider() { }

    UsmAuthentication? IUsmAuthentication.Usm => null;
}

/// <summary>HMAC-MD5-96 (RFC 3414).</summary>
public sealed class MD5AuthenticationProvider(OctetString phrase) : IAuthenticationProvider, IUsmAuthentication
{
    private readonly UsmAuthentication _usm = new(phrase, MD5.Create, key => new HMACMD5(key), 12);
    UsmAuthentication? IUsmAuthentication.Usm => _usm;
}

/// <summary>HMAC-SHA-96 (RFC 3414).</summary>
public sealed class SHA1AuthenticationProvider(OctetString phrase) : IAuthenticationProvider, IUsmAuthentication
{
    private readonly UsmAuthentication _usm = new(phrase, SHA1.Create, key => new HMACSHA1(key), 12);
    UsmAuthentication? IUsmAuthentication.Usm => _usm;
}

/// <summary>HMAC-SHA-256-192 (RFC 7860).</summary>
public sealed class SHA256AuthenticationProvider(OctetString phrase) : IAuthenticationProvider, IUsmAuthentication
{
    private readonly UsmAuthentication _usm = new(phrase, SHA256.Create, key => new HMACSHA256(key), 24);
    UsmAuthentication? IUsmAuthentication.Usm => _usm;
}

/// <summary>HMAC-SHA-384-256 (RFC 7860).</summary>
public sealed class SHA384AuthenticationProvider(OctetString phrase) : IAuthenticationProvider, IUsmAuthentication
{
    private readonly UsmAuthentication _usm = new(phrase, SHA384.Create, key => new HMACSHA384(key), 32);
    UsmAuthentication? IUsmAuthentication.Usm => _usm;
}

/// <summary>HMAC-SHA-512-384 (RFC 7860).</summary>
public sealed class SHA512AuthenticationProvider(OctetString phrase) : IAuthenticationProvider, IUsmAuthentication
{
    private readonly UsmAuthentication _usm = new(phrase, SHA512.Create, key => new HMACSHA512(key), 48);
    UsmAuthentication? IUsmAuthentication.Usm => _usm;
}

/// <summary>
/// No encryption (noAuthNoPriv or authNoPriv with the given authentication).
/// </summary>
public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider, IUsmPrivacy
{
    IAuthenticationProvider IUsmPrivacy.Auth => auth;
    UsmCipher? IUsmPrivacy.Cipher => null;
}

/// <summary>CBC-DES (RFC 3414 section 8).</summary>
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider, IUsmPrivacy
{
    private readonly UsmCipher _cipher = new DesCipher(phrase, auth);
    IAuthenticationProvider IUsmPrivacy.Auth => auth;
    UsmCipher? IUsmPrivacy.Cipher => _cipher;
}

/// <summary>CFB128-AES-128 (RFC 3826).</summary>
public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider, IUsmPrivacy
{
    private readonly UsmCipher _cipher = new AesCipher(phrase, auth, 16);
    IAuthenticationProvider IUsmPrivacy.Auth => auth;
    UsmCipher? IUsmPrivacy.Cipher => _cipher;
}

/// <summary>CFB128-AES-192 (RFC 3826 with the key extended as net-snmp does).</summary>
public sealed class AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider, IUsmPrivacy
{
    private readonly UsmCipher _cipher = new AesCipher(phrase, auth, 24);
    IAuthenticationProvider IUsmPrivacy.Auth => auth;
    UsmCipher? IUsmPrivacy.Cipher => _cipher;
}

/// <summary>CFB128-AES-256 (RFC 3826 with the key extended as net-snmp does).</summary>
public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider, IUsmPrivacy
{
    private readonly UsmCipher _cipher = new AesCipher(phrase, auth, 32);
    IAuthenticationProvider IUsmPrivacy.Auth => auth;
    UsmCipher? IUsmPrivacy.Cipher => _cipher;
}

internal interface IUsmAuthentication
{
    UsmAuthentication? Usm { get; }
}

internal interface IUsmPrivacy
{
    IAuthenticationProvider Auth { get; }
    UsmCipher? Cipher { get; }
}

/// <summary>
/// Hash-based USM authentication: password to key and localisation (RFC 3414 A.2, 2.6) and the
/// truncated HMAC over the whole message (RFC 3414 6.3, RFC 7860).
/// </summary>
internal sealed class UsmAuthentication(OctetString phrase, Func<HashAlgorithm> hash, Func<byte[], HMAC> hmac, int digestLength)
{
    private byte[]? _key;

    public int DigestLength => digestLength;

    /// <summary>Ku: the hash of the password repeated over 1 MB.</summary>
    public byte[] PasswordToKey(byte[] password)
    {
        if (password.Length == 0)
            throw new ArgumentException("SNMPv3 password is empty");
        using var h = hash();
        var block = new byte[64];
        for (var done = 0; done < 1048576; done += block.Length)
        {
            for (var i = 0; i < block.Length; i++)
                block[i] = password[(done + i) % password.Length];
            h.TransformBlock(block, 0, block.Length, null, 0);
        }
        h.TransformFinalBlock(block, 0, 0);
        return h.Hash;
    }

    /// <summary>Kul = H(Ku || engineID || Ku).</summary>
    public byte[] Localize(byte[] key, byte[] engineId)
    {
        using var h = hash();
        return h.ComputeHash(key.Concat(engineId).Concat(key).ToArray());
    }

    /// <summary>Extends a localised key by appending H(key) until it is long enough.</summary>
    public byte[] Extend(byte[] key, int length)
    {
        using var h = hash();
        while (key.Length < length)
            key = key.Concat(h.ComputeHash(key)).ToArray();
        return key.Take(length).ToArray();
    }

    /// <summary>msgAuthenticationParameters for a whole message whose own field is zeroed.</summary>
    public byte[] Sign(byte[] message, byte[] engineId)
    {
        _key ??= PasswordToKey(phrase.GetRaw());
        using var mac = hmac(Localize(_key, engineId));
        return mac.ComputeHash(message).Take(digestLength).ToArray();
    }
}

/// <summary>
/// A USM privacy protocol; its key is the privacy password localised with the authentication hash.
/// </summary>
internal abstract class UsmCipher(OctetString phrase, IAuthenticationProvider auth)
{
    private static long _salt = new Random().Next();
    private byte[]? _key;

    protected static long NextSalt() => Interlocked.Increment(ref _salt);

    protected byte[] LocalKey(byte[] engineId, int length)
    {
        var usm = (auth as IUsmAuthentication)?.Usm;
        if (usm == null)
            throw new InvalidOperationException("SNMPv3 privacy needs an authentication protocol");
        _key ??= usm.PasswordToKey(phrase.GetRaw());
        return usm.Extend(usm.Localize(_key, engineId), length);
    }

    public abstract byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privParams);

    public abstract byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privParams);

    protected static byte[] BigEndian(long value, int count)
    {
        var bytes = new byte[count];
        for (var i = count - 1; i >= 0; i--, value >>= 8)
            bytes[i] = (byte)value;
        return bytes;
    }
}

/// <summary>
/// CBC-DES: key = first 8 bytes of the localised key, IV = its next 8 bytes XOR the salt
/// (boots || local counter), data padded to 8 bytes.
/// </summary>
internal sealed class DesCipher(OctetString phrase, IAuthenticationProvider auth) : UsmCipher(phrase, auth)
{
    public override byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privParams)
    {
        privParams = BigEndian(boots, 4).Concat(BigEndian(NextSalt(), 4)).ToArray();
        var padded = new byte[(plain.Length + 7) / 8 * 8];
        Array.Copy(plain, padded, plain.Length);
        return Run(engineId, privParams, padded, encrypt: true);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privParams)
    {
        if (encrypted.Length % 8 != 0 || privParams.Length != 8)
            throw new CryptographicException("DES data is not a whole number of blocks");
        return Run(engineId, privParams, encrypted, encrypt: false);
    }

    private byte[] Run(byte[] engineId, byte[] salt, byte[] data, bool encrypt)
    {
        var key = LocalKey(engineId, 16);
        var iv = new byte[8];
        for (var i = 0; i < 8; i++)
            iv[i] = (byte)(key[8 + i] ^ salt[i]);
        using var des = DES.Create();
        des.Mode = CipherMode.CBC;
        des.Padding = PaddingMode.None;
        using var transform = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv);
        return transform.TransformFinalBlock(data, 0, data.Length);
    }
}

/// <summary>
/// CFB128-AES: IV = boots || time || salt (64-bit local counter); CFB done by hand over AES-ECB.
/// </summary>
internal sealed class AesCipher(OctetString phrase, IAuthenticationProvider auth, int keyLength) : UsmCipher(phrase, auth)
{
    public override byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privParams)
    {
        privParams = BigEndian(NextSalt(), 8);
        return Cfb(engineId, boots, time, privParams, plain, encrypt: true);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int boots, int time, byte[] privParams)
    {
        if (privParams.Length != 8)
            throw new CryptographicException("AES salt is not 8 bytes");
        return Cfb(engineId, boots, time, privParams, encrypted, encrypt: false);
    }

    private byte[] Cfb(byte[] engineId, int boots, int time, byte[] salt, byte[] input, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var ecb = aes.CreateEncryptor(LocalKey(engineId, keyLength), null);
        var feedback = BigEndian(boots, 4).Concat(BigEndian(time, 4)).Concat(salt).ToArray();
        var stream = new byte[16];
        var output = new byte[input.Length];
        for (var block = 0; block < input.Length; block += 16)
        {
            ecb.TransformBlock(feedback, 0, 16, stream, 0);
            var count = Math.Min(16, input.Length - block);
            for (var i = 0; i < count; i++)
                output[block + i] = (byte)(input[block + i] ^ stream[i]);
            // The next register is the ciphertext block just produced or consumed.
            Array.Copy(encrypt ? output : input, block, feedback, 0, count);
        }
        return output;
    }
}
