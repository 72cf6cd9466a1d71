/*
 * Pulls readable text out of PDF bytes that may be wrapped in a signed container. ExtractPageTexts
 * cuts the document out with ExtractPayload and inflates its compressed streams. It turns mapping
 * streams into code-to-text tables and tokenizes the other text streams into hex strings, then
 * decodes those strings once byte by byte and once per table. ExtractLongestText keeps the longest
 * NamePattern capture over all decodings, while ExtractSignedContent separately concatenates the
 * nested length-prefixed elements that follow the signedDataOid byte sequence.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Texts = Resources2.Texts;

namespace App.Resources;

public static class PdfTextExtractor
{

    /// <summary>
    /// Latin1 maps each byte 0–255 to exactly one char and back, so regex and IndexOf positions can
    /// be used directly as byte offsets.
    /// </summary>
    private static readonly Encoding L1 = Encoding.Latin1;

    public static string? ExtractLongestText(byte[] pdfData)
    {
        string? best = null;
        foreach (string content in ExtractPageTexts(pdfData))
        {
            foreach (Match m in NamePattern.Matches(Regex.Replace(content, Texts.gW(), Texts.bA())))
            {
                // Only a strictly longer capture replaces best, so the earliest capture wins ties;
                // null comes back when nothing matches.
                if (best == null || m.Groups[1].Value.Length > best.Length)
                    best = m.Groups[1].Value;
            }
        }
        return best;
    }

    private static readonly Regex NamePattern = new(Texts.ks(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static byte[]? ExtractSignedContent(byte[] pdfData)
    {
        byte[] signedDataOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x01 };

        // Each occurrence is tried in turn, and a failed or empty read moves on to the next
        // occurrence.
        for (int i = 0; i + signedDataOid.Length < pdfData.Length; i++)
        {
            if (!pdfData.AsSpan(i, signedDataOid.Length).SequenceEqual(signedDataOid))
                continue;

            int p = i + signedDataOid.Length;
            // The sequence must be followed directly by a 0xA0 byte; that element's length octets
            // are stepped over unused, and the element inside is parsed.
            if (p >= pdfData.Length || pdfData[p] != 0xA0) continue;
            p++;
            p += LengthOctetsCount(pdfData, p);

            using MemoryStream ms = new();
            if (ReadOctetString(pdfData, ref p, ms, 0) && ms.Length > 0)
                return ms.ToArray();
        }
        return null;
    }

    private static int LengthOctetsCount(byte[] d, int pos)
    {
        if (pos >= d.Length) return 1;
        // A byte with the high bit set counts itself plus its low seven bits of following bytes,
        // so 0x82 gives 3; 0x80 gives 1.
        return (d[pos] & 0x80) != 0 ? 1 + (d[pos] & 0x7F) : 1;
    }

    private static bool ReadOctetString(byte[] d, ref int pos, MemoryStream os, int depth)
    {
        if (pos + 1 >= d.Length || depth > 8) return false;
        byte tag = d[pos++];
        bool indef = d[pos] == 0x80;
        long len = 0;
        int lenBytes = LengthOctetsCount(d, pos);
        if (!indef)
        {
            // Long-form lengths are folded big-endian, so 0x82 0x01 0x00 gives 256; a 0x80 byte
            // means open-ended and leaves len at 0.
            if (d[pos] < 0x80) len = d[pos];
            else for (int i = 1; i < lenBytes && pos + i < d.Length; i++) len = (len << 8) | d[pos + i];
        }
        pos += lenBytes;

        // A 0x04 element is copied whole and must have a definite length that fits the buffer; a
        // 0x24 element holds further elements read recursively into the same stream, nested at
        // most 8 deep; any other tag fails.
        if (tag == 0x04)
        {
            if (indef || len < 0 || pos + len > d.Length) return false;
            os.Write(d, pos, (int)len);
            pos += (int)len;
            return true;
        }
        if (tag != 0x24) return false;

        // An open-ended container stops at two zero bytes; otherwise it stops where its length
        // says, clipped to the buffer.
        long end = indef ? d.Length : Math.Min((long)d.Length, (long)pos + len);
        while (pos < end)
        {
            if (indef && pos + 1 < d.Length && d[pos] == 0 && d[pos + 1] == 0) { pos += 2; return true; }
            if (!ReadOctetString(d, ref pos, os, depth + 1)) return false;
        }
        return true;
    }

    public static byte[] ExtractPayload(byte[] cms)
    {
        string view = L1.GetString(cms);
        int start = view.IndexOf(Texts.kn(), StringComparison.Ordinal);
        // If the Texts.kn() marker is missing or sits at index 0, the input comes back unchanged.
        if (start <= 0) return cms;

        byte[]? framed = FramedPayload(cms, start);
        // A payload rebuilt from chunks wins; otherwise the slice runs from the marker to five
        // bytes past the last Texts.kO(), or to the end when that marker does not follow the
        // start.
        if (framed != null) return framed;
        int end = view.LastIndexOf(Texts.kO(), StringComparison.Ordinal);
        int stop = end > start ? end + 5 : view.Length;
        return cms[start..stop];
    }

    private static (int value, int width)? ReadLength(byte[] b, int at)
    {
        // Returns the length and the header width including its first byte, so 0x81 0xC8 gives
        // (200, 2); open-ended headers and more than four length bytes give null.
        if (at >= b.Length) return null;
        if (b[at] < 0x80) return (b[at], 1);
        int n = b[at] & 0x7F;
        if (n > 4 || n == 0 || at + n >= b.Length) return null;
        int len = 0;
        for (int i = 1; i <= n; i++) len = (len << 8) | b[at + i];
        return (len, n + 1);
    }

    private static byte[]? FramedPayload(byte[] cms, int from)
    {
        // Looks two to six bytes before the marker for a 0x04 header whose length bytes end
        // exactly at the marker.
        for (int g = from - 2; g >= Math.Max(0, from - 6); g--)
        {
            if (cms[g] != 0x04) continue;
            (int len, int width)? h = ReadLength(cms, g + 1);
            if (h == null || g + 1 + h.Value.width != from) continue;

            using MemoryStream ms = new();
            // Every directly following 0x04 chunk is appended, stopping at any other byte or at a
            // chunk that would run past the end.
            for (int c = g; c < cms.Length && cms[c] == 0x04; )
            {
                (int len, int width)? h2 = ReadLength(cms, c + 1);
                if (h2 == null || c + 1 + h2.Value.width + h2.Value.len > cms.Length) break;
                ms.Write(cms, c + 1 + h2.Value.width, h2.Value.len);
                c += 1 + h2.Value.width + h2.Value.len;
            }
            byte[] payload = ms.ToArray();
            // The first aligned header decides: if the joined bytes lack Texts.kO() the result is
            // null and no earlier position is tried.
            return L1.GetString(payload).Contains(Texts.kO()) ? payload : null;
        }
        return null;
    }

    private static List<string> TextCarrierStreams(byte[] pdfData)
    {
        string text = L1.GetString(pdfData);
        List<string> results = new();
        Regex streamPattern = new(Texts.ko());
        int offset = 0;
        Match m;
        while ((m = streamPattern.Match(text, offset)).Success)
        {
            int start = m.Index + m.Length;
            int end = text.IndexOf(Texts.kP(), start, StringComparison.Ordinal);
            if (end < 0) break;
            offset = end + 9;
            // The two bytes after the opening match are skipped before deflate decoding, so spans
            // shorter than three bytes are ignored.
            if (end - start < 3) continue;

            try
            {
                using MemoryStream src = new(pdfData, start + 2, end - start - 2);
                using DeflateStream inf = new(src, CompressionMode.Decompress);
                using MemoryStream dst = new();
                byte[] buf = new byte[65536];
                // A read error keeps whatever was inflated before it; any other failure drops only
                // this stream.
                try
                {
                    int r;
                    while ((r = inf.Read(buf, 0, buf.Length)) > 0)
                        dst.Write(buf, 0, r);
                }
                catch { }
                if (dst.Length > 0)
                    results.Add(L1.GetString(dst.ToArray()));
            }
            catch { }
        }
        return results;
    }

    private static Dictionary<string, string> UnicodeMapFrom(string content)
    {
        Dictionary<string, string> map = new();
        // Single entries map an uppercased hex code to HexToText output; later entries with the
        // same key overwrite earlier ones.
        foreach (Match block in Regex.Matches(content, Texts.kp(), RegexOptions.Singleline))
        {
            foreach (Match m in Regex.Matches(block.Groups[1].Value, Texts.kQ()))
                map[m.Groups[1].Value.ToUpperInvariant()] = HexToText(m.Groups[2].Value);
        }
        foreach (Match run in Regex.Matches(content, Texts.kq(), RegexOptions.Singleline))
        {
            foreach (Match m in Regex.Matches(run.Groups[1].Value, Texts.kR()))
            {
                int src = Convert.ToInt32(m.Groups[1].Value, 16);
                int dst = Convert.ToInt32(m.Groups[2].Value, 16);
                int n = Convert.ToInt32(m.Groups[3].Value, 16);
                int width = m.Groups[1].Value.Length;
                // A range maps src..dst to consecutive chars from n, with keys padded to the
                // source digit count: src 0x20, dst 0x22, n 0x41 give three keys for codes 0x41,
                // 0x42, 0x43. Ranges wider than 5000 are skipped.
                if (dst - src > 5000) continue;
                for (int i = src; i <= dst; i++)
                    map[i.ToString(Texts.kr() + width)] = ((char)(n + i - src)).ToString();
            }
        }
        return map;
    }

    private static string HexToText(string hex)
    {
        StringBuilder sb = new();
        // Each four hex digits become one UTF-16 char, and a shorter trailing group is dropped, so
        // "00410" yields one char.
        for (int i = 0; i + 4 <= hex.Length; i += 4)
            sb.Append((char)Convert.ToInt32(hex.Substring(i, 4), 16));
        return sb.ToString();
    }

    private static IEnumerable<string> ContentStreamsAsText(string text)
    {
        int offset = 0;
        while (offset < text.Length)
        {
            char c = text[offset];
            // Parenthesized strings honour nesting, and each byte is emitted formatted with
            // Texts.pK(); ExtractPageTexts later reads these views as hex pairs.
            if (c == '(')
            {
                StringBuilder sb = new();
                int depth = 1;
                offset++;
                while (offset < text.Length && depth > 0)
                {
                    char ch = text[offset];
                    if (ch == '\\')
                    {
                        // A backslash at the very end stops the string, and a backslash before a
                        // line break emits nothing.
                        if (++offset >= text.Length) break;
                        switch (text[offset])
                        {
                            case '\n': case '\r': break;
                            case 'n': sb.Append(Texts.ph()); break;
                            case 'r': sb.Append(Texts.pI()); break;
                            case 't': sb.Append(Texts.pi()); break;
                            case 'b': sb.Append(Texts.pJ()); break;
                            case 'f': sb.Append(Texts.pj()); break;
                            default:
                                if (text[offset] is >= '0' and <= '7')
                                {
                                    // Up to three octal digits are read and masked to one byte, so
                                    // \101 gives 65; other escaped characters are emitted as
                                    // themselves.
                                    string oct = text[offset].ToString();
                                    while (oct.Length < 3 && offset + 1 < text.Length && text[offset + 1] is >= '0' and <= '7') oct += text[++offset];
                                    sb.Append((Convert.ToInt32(oct, 8) & 0xFF).ToString(Texts.pK()));
                                }
                                else sb.Append((text[offset] & 0xFF).ToString(Texts.pK()));
                                break;
                        }
                    }
                    else if (ch == '(') { depth++; sb.Append(Texts.pk()); }
                    else if (ch == ')') { depth--; if (depth > 0) sb.Append(Texts.pL()); }
                    else sb.Append((ch & 0xFF).ToString(Texts.pK()));
                    offset++;
                }
                yield return sb.ToString();
            }
            else if (c == '<' && offset + 1 < text.Length && text[offset + 1] != '<')
            {
                // A single < opens a hex string, which is stripped of Texts.pl() matches,
                // uppercased, kept only if it matches Texts.pM(), and padded with Texts.IQ() when
                // odd; << is skipped as a pair, and a missing > ends the scan.
                int gt = text.IndexOf('>', offset);
                if (gt < 0) break;
                string hex = Regex.Replace(text.Substring(offset + 1, gt - offset - 1), Texts.pl(), Texts.E()).ToUpperInvariant();
                if (Regex.IsMatch(hex, Texts.pM()))
                {
                    yield return hex.Length % 2 == 1 ? hex + Texts.IQ() : hex;
                }
                offset = gt + 1;
            }
            else if (c == '<') offset += 2;
            else offset++;
        }
    }

    public static List<string> ExtractPageTexts(byte[] pdfData)
    {
        List<string> streams   = TextCarrierStreams(ExtractPayload(pdfData));
        // Streams matching Texts.pG() become tables; views come only from streams matching
        // Texts.pg() and neither Texts.pG() nor Texts.pH().
        List<Dictionary<string, string>> tables = streams.Where(s => Regex.IsMatch(s, Texts.pG())).Select(UnicodeMapFrom).ToList();

        List<string> views     = new();
        foreach (string content in streams.Where(s => Regex.IsMatch(s, Texts.pg()) && !Regex.IsMatch(s, Texts.pG()) && !Regex.IsMatch(s, Texts.pH())))
        {
            views.AddRange(ContentStreamsAsText(content));
            // Texts.cL() marks the end of each stream, and both decoding passes turn it into a
            // newline.
            views.Add(Texts.cL());
        }

        List<string> candidates = new();
        StringBuilder sb = new();
        foreach (string hex in views)
        {
            if (hex == Texts.cL()) { sb.Append('\n'); continue; }
            for (int i = 0; i + 2 <= hex.Length; i += 2)
                sb.Append((char)Convert.ToInt32(hex.Substring(i, 2), 16));
        }
        candidates.Add(sb.ToString());

        foreach (Dictionary<string, string> map in tables)
        {
            // Chunk width comes from the table's first key, empty tables are skipped, and codes
            // missing from a table become Texts.kS().
            int hexWidth = map.Keys.FirstOrDefault()?.Length ?? 0;
            if (hexWidth == 0) continue;
            sb.Clear();
            foreach (string hex in views)
            {
                if (hex == Texts.cL()) { sb.Append('\n'); continue; }
                for (int i = 0; i + hexWidth <= hex.Length; i += hexWidth)
                    sb.Append(map.TryGetValue(hex.Substring(i, hexWidth), out string? ch) ? ch : Texts.kS());
            }
            candidates.Add(sb.ToString());
        }

        // The list always holds the byte-wise decoding first, then one decoding per non-empty
        // table.
        return candidates;
    }
}
