using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;

namespace Agenda.Tests;

/// <summary>
/// Signs with a key of its own, over Ed25519Verifier's curve arithmetic, for the files a test serves.
/// </summary>
internal static class Ed25519Signer
{
    static object Member(string name) => typeof(Ed25519Verifier).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    static readonly BigInteger P = (BigInteger)Member("P"), L = (BigInteger)Member("L");

    static byte[] Bytes(BigInteger value)
    {
        var bytes = new byte[32];
        var raw = value.ToByteArray();
        Array.Copy(raw, bytes, Math.Min(raw.Length, 32));
        return bytes;
    }

    static BigInteger Scalar(byte[] bytes) => new BigInteger(bytes.Concat(new byte[] { 0 }).ToArray()) % L;

    /// <summary>The point scalar·B in its 32-byte encoding: y, with the parity of x in the top bit.</summary>
    static byte[] Point(BigInteger scalar)
    {
        var multiply = typeof(Ed25519Verifier).GetMethod("Moltiplica", BindingFlags.NonPublic | BindingFlags.Static);
        var (x, y, z, _) = ((BigInteger, BigInteger, BigInteger, BigInteger))multiply.Invoke(null, new[] { scalar, Member("Base") });
        var inverse = BigInteger.ModPow(z, P - 2, P);
        var encoded = Bytes(y * inverse % P);
        if (!(x * inverse % P).IsEven) encoded[31] |= 0x80;
        return encoded;
    }

    /// <summary>A new public key, and the function that signs a message with its secret.</summary>
    public static (byte[] PublicKey, Func<byte[], byte[]> Sign) Create()
    {
        var secret = Scalar(RandomNumberGenerator.GetBytes(64));
        var publicKey = Point(secret);
        return (publicKey, message =>
        {
            var r = Scalar(RandomNumberGenerator.GetBytes(64));
            var encodedR = Point(r);
            var h = Scalar(SHA512.HashData(encodedR.Concat(publicKey).Concat(message).ToArray()));
            return encodedR.Concat(Bytes((r + h * secret) % L)).ToArray();
        });
    }
}
