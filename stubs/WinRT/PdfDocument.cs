// Stand-in for the WinRT PDF renderer (Windows.Data.Pdf), which this machine lacks.
// The page count and each page's size come from the PDF file itself; every page renders as a
// blank white PNG of that page's proportions.
using System.Drawing.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly List<SizeF> pages;

    private PdfDocument(List<SizeF> pages)
    {
        this.pages = pages;
    }

    public uint PageCount => (uint)pages.Count;

    public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
    {
        try
        {
            return Task.FromResult(new PdfDocument(PdfPageSizes.Read(File.ReadAllBytes(file.Path))));
        }
        catch (Exception ex)
        {
            return Task.FromException<PdfDocument>(ex);
        }
    }

    public PdfPage GetPage(uint pageIndex) => new(pages[(int)pageIndex]);
}

public sealed class PdfPage : IDisposable
{
    private readonly SizeF size;

    internal PdfPage(SizeF size)
    {
        this.size = size;
    }

    /// <summary>Writes a blank white PNG, DestinationWidth pixels wide (the page width at 96 dpi when 0).</summary>
    public Task RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        int width = options.DestinationWidth != 0 ? (int)options.DestinationWidth : (int)Math.Round(size.Width * 96 / 72);
        int height = Math.Max(1, (int)Math.Round(width * (double)size.Height / size.Width));
        using var bitmap = new Bitmap(Math.Max(1, width), height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.White);
        bitmap.Save(outputStream.Data, ImageFormat.Png);
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
}
