using PttStile;

namespace Agenda;

/// <summary>
/// Pulsante del portale: largo e bordato, con l'immagine del servizio se c'è, altrimenti il glifo.
/// </summary>
public class PortalButton : GlyphButton
{
    public PortalButton(string testo, Image? immagine, Glifo glifo) : base(testo, glifo)
    {
        Outlined = true;
        Font = Theme.CreateFallbackFont(11f);
        MinimumSize = new Size(420, 56);
        TextAlign = ContentAlignment.MiddleLeft;
        ImageAlign = ContentAlignment.MiddleLeft;
        Padding = new Padding(14, 6, 14, 6);
        Margin = new Padding(0, 8, 0, 8);
        // Set after Outlined, whose restyling would replace the image with the glyph.
        if (immagine != null) Image = immagine;
    }
}
