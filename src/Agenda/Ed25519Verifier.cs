/*
 * Checks Ed25519 signatures with hand-written arithmetic on the twisted Edwards curve modulo P.
 * DaByte decodes the 32-byte public key and R into points, using Recuperaquadrato to recover x
 * from y. Verify hashes R, key and message, builds [s]B and R + [h]A with Moltiplica and Aggiungi,
 * and compares them with UguaglianzaEsatta.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Agenda;

/// <summary>
/// Verifica di firma Ed25519 (RFC 8032), in sola verifica.
/// </summary>
/// <remarks>
/// La curva è implementata qui a mano, con coordinate omogenee per evitare l'inversione modulare a ogni
/// sommatura (add-2008-hwcd).
/// </remarks>
public static class Ed25519Verifier
{
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// Static fields initialise in textual order, so P must stay above D, RadiceSeno and Base; any
    /// field read before its initialiser runs would still be zero.
    /// </summary>
    static readonly BigInteger D = Mod(-121665 * Invmod(121666));
    /// <summary>
    /// A square root of -1 mod P, used to correct the candidate root in Recuperaquadrato.
    /// </summary>
    static readonly BigInteger RadiceSeno = BigInteger.ModPow(2, (P - 1) / 4, P);

    static readonly (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Base = Radice();

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up: Mod(-3) gives
    /// P-3.
    /// </summary>
    static BigInteger Mod(BigInteger a)
    {
        BigInteger r = a % P;
        return r.Sign < 0 ? r + P : r;
    }

    /// <summary>
    /// Fermat inverse, a^(P-2) mod P; Invmod(0) returns 0.
    /// </summary>
    static BigInteger Invmod(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    static (BigInteger X, BigInteger Y, BigInteger Z, BigInteger T) Radice()
    {
        // Base point: y = 4/5 and x the even root (segno 0).
        BigInteger y = Mod(4 * Invmod(5));
        BigInteger x = Recuperaquadrato(y, 0) ?? throw new InvalidOperationException();
        return (x, y, 1, Mod(x * y));
    }

    /// <summary>Riporta un elemento della curva a (X,Y), a partire da Y con segno del quadrato.</summary>
    static BigInteger? Recuperaquadrato(BigInteger y, int segno)
    {
        if (y >= P) return null;
        BigInteger aa = Mod(y * y - 1);
        BigInteger bb = Mod(D * y * y + 1);
        // Candidate root x = u·v³·(u·v⁷)^((P-5)/8), with u = y²-1 and v = D·y²+1, aiming for v·x²
        // = u.
        BigInteger x = Mod(aa * BigInteger.ModPow(bb, 3, P) * BigInteger.ModPow(Mod(aa * BigInteger.ModPow(bb, 7, P)), (P - 5) / 8, P));
        var verifica = Mod(bb * x * x);
        if (verifica != aa)
        {
            // If v·x² equals -u instead, multiplying by the root of -1 corrects x; any other value
            // means y is not on the curve.
            if (verifica == Mod(-aa)) x = Mod(x * RadiceSeno);
            else return null;
        }
        // Zero has no odd counterpart, so sign bit 1 with x = 0 is rejected.
        if (x.IsZero && segno == 1) return null;
        // segno is the wanted parity of x; because P is odd, P-x has the opposite parity.
        if ((int)(x % 2) != segno) x = P - x;
        return x;
    }

    /// <summary>
    /// Extended coordinates (X,Y,Z,T) with T = XY/Z. The formula also works for p = q, so
    /// Moltiplica uses it for doubling.
    /// </summary>
    static (BigInteger, BigInteger, BigInteger, BigInteger) Aggiungi(
        (BigInteger, BigInteger, BigInteger, BigInteger) p, (BigInteger, BigInteger, BigInteger, BigInteger) q)
    {
        BigInteger a = Mod((p.Item2 - p.Item1) * (q.Item2 - q.Item1));
        BigInteger b = Mod((p.Item2 + p.Item1) * (q.Item2 + q.Item1));
        BigInteger c = Mod(p.Item4 * 2 * D * q.Item4);
        BigInteger dd = Mod(p.Item3 * 2 * q.Item3);
        BigInteger e = b - a, f = dd - c, g = dd + c, h = b + a;
        return (Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    static (BigInteger, BigInteger, BigInteger, BigInteger) Moltiplica(BigInteger scalare, (BigInteger, BigInteger, BigInteger, BigInteger) punto)
    {
        // Starts from the neutral point (0,1,1,0), which is what a zero scalar returns.
        var q = (BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
        while (scalare > 0)
        {
            // Bits are read from the lowest: for 6 (110b), bit 0 adds nothing, then 2P and 4P are
            // added.
            if (!scalare.IsEven) q = Aggiungi(q, punto);
            punto = Aggiungi(punto, punto);
            scalare >>= 1;
        }
        return q;
    }

    static bool UguaglianzaEsatta(
        (BigInteger, BigInteger, BigInteger, BigInteger) p, (BigInteger, BigInteger, BigInteger, BigInteger) q)
    {
        // Cross-multiplying compares X/Z and Y/Z without inverting Z.
        if (Mod(p.Item1 * q.Item3 - q.Item1 * p.Item3).IsZero) return Mod(p.Item2 * q.Item3 - q.Item2 * p.Item3).IsZero;
        return false;
    }

    static (BigInteger, BigInteger, BigInteger, BigInteger)? DaByte(ReadOnlySpan<byte> b)
    {
        if (b.Length != 32) return null;
        var copia = b.ToArray();
        // Bit 7 of the last byte carries the parity of x; the other 255 bits are y in
        // little-endian order.
        int segno = copia[31] >> 7;
        copia[31] &= 127;
        // The extra zero byte keeps the BigInteger non-negative.
        BigInteger y = new([.. copia, 0]);
        BigInteger? x = Recuperaquadrato(y, segno);
        if (x is null) return null;
        return (x.Value, y, 1, Mod(x.Value * y));
    }

    /// <summary>
    /// Vero se <paramref name="firma"/> è la firma Ed25519 del messaggio fatta con la chiave privata
    /// corrispondente a <paramref name="chiavePubblica"/>. Niente di più: ogni altro caso dà falso.
    /// </summary>
    public static bool Verify(byte[] chiavePubblica, byte[] messaggio, byte[] firma)
    {
        if (chiavePubblica.Length != 32 || firma.Length != 64) return false;
        var a = DaByte(chiavePubblica);
        var rEst = DaByte(firma.AsSpan(0, 32));
        if (a is null || rEst is null) return false;

        BigInteger s = new([.. firma.AsSpan(32, 32), 0]);
        if (s >= L) return false;             // s deve stare nell'intervallo canonico
        // h is SHA-512 of R, key and message, read little-endian and reduced mod L.
        BigInteger h = new BigInteger([.. SHA512.HashData(firma.AsSpan(0, 32).ToArray().Concat(chiavePubblica).Concat(messaggio).ToArray()), 0]) % L;

        var sinistra = Moltiplica(s, Base);
        var destra = Aggiungi(rEst.Value, Moltiplica(h, a.Value));
        // Accepts when [s]B equals R + [h]A, with no cofactor multiplication.
        return UguaglianzaEsatta(sinistra, destra);
    }
}
