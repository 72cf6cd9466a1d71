using PttStile;

namespace Agenda;

/// <summary>
/// Pulsante piatto con il glifo a sinistra del testo: pieno (IsPrimary), bordato (Outlined) o neutro.
/// </summary>
public class GlyphButton : Button
{
    private Glifo glyph;
    private bool isPrimary;
    private bool outlined;

    public GlyphButton() : this("", Glifo.Nessuno)
    {
    }

    public GlyphButton(string testo, Glifo glifo)
    {
        Text = testo;
        glyph = glifo;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlatStyle = FlatStyle.Flat;
        Font = Theme.CreateFont(9.5f);
        Padding = new Padding(8, 4, 10, 4);
        Margin = new Padding(3, 4, 8, 4);
        TextImageRelation = TextImageRelation.ImageBeforeText;
        Cursor = Cursors.Hand;
        ApplyStyle();
    }

    /// <summary>Glifo mostrato prima del testo; Nessuno per il solo testo.</summary>
    public Glifo Glyph
    {
        get => glyph;
        set { glyph = value; ApplyStyle(); }
    }

    /// <summary>Azione principale: sfondo pieno nel colore primario.</summary>
    public bool IsPrimary
    {
        get => isPrimary;
        set { isPrimary = value; ApplyStyle(); }
    }

    /// <summary>Variante bordata: sfondo bianco e bordo nel colore primario.</summary>
    public bool Outlined
    {
        get => outlined;
        set { outlined = value; ApplyStyle(); }
    }

    private void ApplyStyle()
    {
        BackColor = isPrimary ? Theme.Primary : Theme.White;
        ForeColor = isPrimary ? Theme.White : Theme.PrimaryDark;
        FlatAppearance.BorderColor = isPrimary ? Theme.PrimaryDark : outlined ? Theme.Primary : Theme.Border;
        FlatAppearance.BorderSize = outlined ? 2 : 1;
        FlatAppearance.MouseOverBackColor = isPrimary ? Theme.PrimaryDark : Theme.Surface;
        Image?.Dispose();
        Image = glyph == Glifo.Nessuno ? null : GlyphPainter.CreateGlyphBitmap(glyph, 18, ForeColor);
    }
}
