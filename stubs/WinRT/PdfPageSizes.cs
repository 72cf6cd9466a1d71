// Stand-in for the WinRT PDF renderer (Windows.Data.Pdf), which this machine lacks.
// Reads the page tree of a PDF file: the size of each page in points, from its /MediaBox (or the
// one inherited from its /Pages parents; A4 when there is none), turned by its /Rotate.
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Windows.Data.Pdf;

internal static class PdfPageSizes
{
    private static readonly SizeF A4 = new(595, 842);
    private static readonly Regex ObjectHeader = new(@"(?<![0-9])(\d+)\s+\d+\s+obj\b");
    private static readonly Regex Reference = new(@"(\d+)\s+\d+\s+R\b");
    private static readonly Regex Number = new(@"[-+]?(\d+\.?\d*|\.\d+)");
    private static readonly Regex PageType = new(@"/Type\s*/Page(?![A-Za-z])");
    private static readonly Regex PagesType = new(@"/Type\s*/Pages(?![A-Za-z])");
    private static readonly Regex StreamStart = new(@"\bstream(\r\n|\n|\r)");

    public static List<SizeF> Read(byte[] bytes)
    {
        string text = Latin1(bytes);
        int header = text.IndexOf("%PDF-", StringComparison.Ordinal);
        if (header < 0 || header > 1024) throw new InvalidDataException("The file is not a PDF document.");
        var objects = ReadObjects(text);
        var pages = new List<SizeF>();
        // The last /Root is the one of the newest trailer (or cross-reference stream).
        var root = Regex.Matches(text, @"/Root\s+(\d+)\s+\d+\s+R\b").Cast<Match>().LastOrDefault();
        if (root is not null && objects.TryGetValue(int.Parse(root.Groups[1].Value), out var catalog)
            && Regex.Match(catalog, @"/Pages\s+(\d+)\s+\d+\s+R\b") is { Success: true } tree)
            Walk(objects, int.Parse(tree.Groups[1].Value), null, 0, [], pages);
        // Without a readable page tree, every page object counts, in object-number order.
        if (pages.Count == 0)
            foreach (var page in objects.Where(entry => PageType.IsMatch(entry.Value)).OrderBy(entry => entry.Key))
                pages.Add(Turn(Box(objects, page.Value) ?? A4, Rotation(page.Value) ?? 0));
        return pages;
    }

    private static void Walk(Dictionary<int, string> objects, int number, SizeF? box, int rotate, HashSet<int> seen, List<SizeF> pages)
    {
        if (!seen.Add(number) || !objects.TryGetValue(number, out var node)) return;
        box = Box(objects, node) ?? box;
        rotate = Rotation(node) ?? rotate;
        if (PagesType.IsMatch(node))
        {
            foreach (Match kid in Reference.Matches(Value(objects, node, "Kids") ?? ""))
                Walk(objects, int.Parse(kid.Groups[1].Value), box, rotate, seen, pages);
        }
        else if (PageType.IsMatch(node)) pages.Add(Turn(box ?? A4, rotate));
    }

    private static SizeF Turn(SizeF size, int rotate) => ((rotate / 90) % 2 != 0) ? new SizeF(size.Height, size.Width) : size;

    private static int? Rotation(string node) =>
        Regex.Match(node, @"/Rotate\s+([-+]?\d+)") is { Success: true } match ? int.Parse(match.Groups[1].Value) : null;

    private static SizeF? Box(Dictionary<int, string> objects, string node)
    {
        var numbers = Number.Matches(Value(objects, node, "MediaBox") ?? "").Cast<Match>()
            .Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToList();
        if (numbers.Count < 4) return null;
        var size = new SizeF((float)Math.Abs(numbers[2] - numbers[0]), (float)Math.Abs(numbers[3] - numbers[1]));
        return size.Width > 0 && size.Height > 0 ? size : null;
    }

    /// <summary>The array under /key, followed when it is an indirect reference.</summary>
    private static string Value(Dictionary<int, string> objects, string node, string key)
    {
        var match = Regex.Match(node, "/" + key + @"\s*(\[[^\]]*\]|(\d+)\s+\d+\s+R\b)");
        if (!match.Success) return null;
        if (!match.Groups[2].Success) return match.Groups[1].Value;
        return objects.TryGetValue(int.Parse(match.Groups[2].Value), out var target) ? target : null;
    }

    /// <summary>Each object's text up to its stream, by number (later ones win), including those packed in object streams.</summary>
    private static Dictionary<int, string> ReadObjects(string text)
    {
        var objects = new Dictionary<int, string>();
        var headers = ObjectHeader.Matches(text).Cast<Match>().ToList();
        for (int i = 0; i < headers.Count; i++)
        {
            int start = headers[i].Index + headers[i].Length;
            string body = text.Substring(start, (i + 1 < headers.Count ? headers[i + 1].Index : text.Length) - start);
            int end = body.LastIndexOf("endobj", StringComparison.Ordinal);
            if (end >= 0) body = body.Substring(0, end);
            var stream = StreamStart.Match(body);
            objects[int.Parse(headers[i].Groups[1].Value)] = stream.Success ? body.Substring(0, stream.Index) : body;
            if (stream.Success && Regex.IsMatch(body.Substring(0, stream.Index), @"/Type\s*/ObjStm\b"))
                ReadObjectStream(body, stream, objects);
        }
        return objects;
    }

    private static void ReadObjectStream(string body, Match stream, Dictionary<int, string> objects)
    {
        string dictionary = body.Substring(0, stream.Index);
        int dataStart = stream.Index + stream.Length;
        int dataEnd = body.LastIndexOf("endstream", StringComparison.Ordinal);
        var first = Regex.Match(dictionary, @"/First\s+(\d+)");
        if (dataEnd < dataStart || !first.Success) return;
        string content;
        try
        {
            byte[] data = body.Substring(dataStart, dataEnd - dataStart).Select(c => (byte)c).ToArray();
            content = Regex.IsMatch(dictionary, @"/FlateDecode\b") ? Latin1(Inflate(data))
                : dictionary.Contains("/Filter") ? null : Latin1(data);
        }
        catch (Exception) { return; }
        int offset = int.Parse(first.Groups[1].Value);
        if (content is null || offset > content.Length) return;
        // The stream starts with pairs of "object-number offset", offsets counted from /First.
        var pairs = Number.Matches(content.Substring(0, offset)).Cast<Match>().Select(match => (int)double.Parse(match.Value, CultureInfo.InvariantCulture)).ToList();
        for (int i = 0; i + 1 < pairs.Count; i += 2)
        {
            int from = offset + pairs[i + 1];
            int to = i + 3 < pairs.Count ? offset + pairs[i + 3] : content.Length;
            if (from >= 0 && from <= to && to <= content.Length) objects[pairs[i]] = content.Substring(from, to - from);
        }
    }

    /// <summary>Zlib data: a two-byte header, then deflate.</summary>
    private static byte[] Inflate(byte[] data)
    {
        if (data.Length < 2) throw new InvalidDataException("Empty compressed stream.");
        using var input = new MemoryStream(data, 2, data.Length - 2);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }

    private static string Latin1(byte[] bytes)
    {
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++) chars[i] = (char)bytes[i];
        return new string(chars);
    }
}
