using PttStile;

namespace Agenda;

/// <summary>
/// Icona del programma, disegnata dal glifo della corte.
/// </summary>
internal static class AppIcons
{
    public static Icon CreateAppIcon()
    {
        using Bitmap immagine = GlyphPainter.CreateGlyphBitmap(Glifo.Corte, 32, Theme.PrimaryDark);
        return Icon.FromHandle(immagine.GetHicon());
    }
}
