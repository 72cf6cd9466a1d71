/*
 * Holds the UI's shared look: a lazily resolved font family name, a colour palette, DPI scaling
 * helpers, rounded-rectangle geometry, card drawing and styling for forms and combo boxes. All
 * font helpers read NomeCarattere, which resolves the family once and then reuses it.
 * CreateRoundedRectPath supplies the outline for both DrawCardShadow and the glyph painter. Each
 * Font and GraphicsPath these methods return is a new object that the caller disposes.
 */
using System.Drawing.Drawing2D;

namespace Agenda;

public static class Theme
{
    private static string? risolta;
    public static string NomeCarattere
    {
        get
        {
            // Resolution runs only on the first read. The name starts as the result of
            // Resources2.Texts.c(). It becomes Resources2.Texts.D() only if an installed family
            // name matches it exactly (ordinal, case-sensitive ==). Later reads skip font
            // enumeration.
            if (risolta == null)
            {
                risolta = Resources2.Texts.c();
                using var raccolta = new System.Drawing.Text.InstalledFontCollection();
                foreach (var f in raccolta.Families)
                    if (f.Name == Resources2.Texts.D()) { risolta = Resources2.Texts.D(); break; }
            }
            return risolta;
        }
    }

    /// <summary>Font di corpo con la voce della piattaforma.</summary>
    public static Font CreateFont(float corpo) => new(NomeCarattere, corpo, FontStyle.Regular);
    public static Font CreateFont(float corpo, FontStyle stile) => new(NomeCarattere, corpo, stile);
    /// <summary>Font di titolo: grassetto se la voce preferita e' installata, altrimenti la voce di ripiego.</summary>
    public static Font CreateFallbackFont(float corpo) => NomeCarattere != Resources2.Texts.c()
        ? new Font(NomeCarattere, corpo, FontStyle.Bold)
        : new Font(Resources2.Texts.d(), corpo);

    /// <summary>
    /// The scale is relative to the 96-DPI baseline, so a 144-DPI control gives 1.5. A null control
    /// gives 1, meaning unscaled.
    /// </summary>
    public static float GetDpiScale(System.Windows.Forms.Control? controllo) => controllo != null ? controllo.DeviceDpi / 96f : 1f;

    /// <summary>
    /// Math.Round uses banker's rounding by default. At 120 DPI, 10 units becomes 12.5 and rounds
    /// to 12, while at 144 DPI it is exactly 15.
    /// </summary>
    public static int ScaleForDpi(System.Windows.Forms.Control? controllo, float valore) => (int)Math.Round(valore * GetDpiScale(controllo));

    public static GraphicsPath CreateRoundedRectPath(RectangleF rettangolo, float raggio)
    {
        var percorso = new GraphicsPath();
        // The diameter is capped at the shorter side so the corner arcs fit inside the box. Radius
        // 2.5 on an 18x16 box gives 5. Radius 10 on the same box gives 16, which makes the short
        // sides fully round.
        var diametro = Math.Min(raggio * 2f, Math.Min(rettangolo.Width, rettangolo.Height));
        // A zero, negative or tiny radius, or a degenerate rectangle, yields a plain rectangle
        // instead of arcs.
        if (diametro <= 0.5f)
        {
            percorso.AddRectangle(rettangolo);
            return percorso;
        }
        // Arcs are added clockwise from the top-left, and GraphicsPath links consecutive arcs with
        // straight edges. CloseFigure adds the final left edge.
        percorso.AddArc(rettangolo.X, rettangolo.Y, diametro, diametro, 180f, 90f);
        percorso.AddArc(rettangolo.Right - diametro, rettangolo.Y, diametro, diametro, 270f, 90f);
        percorso.AddArc(rettangolo.Right - diametro, rettangolo.Bottom - diametro, diametro, diametro, 0f, 90f);
        percorso.AddArc(rettangolo.X, rettangolo.Bottom - diametro, diametro, diametro, 90f, 90f);
        percorso.CloseFigure();
        return percorso;
    }

    public static void DrawCardShadow(Graphics grafica, RectangleF rettangolo, float raggio, float passo)
    {
        grafica.SmoothingMode = SmoothingMode.AntiAlias;
        // Each layer is shifted down by livello*passo and filled at alpha 7 of 255. With passo 1
        // the copies sit 3, 2 and 1 units lower. The strip just under the card is covered three
        // times and the lowest strip once, so the edge fades.
        for (var livello = 3; livello >= 1; livello--)
        {
            using var ombra = CreateRoundedRectPath(new RectangleF(rettangolo.X, rettangolo.Y + livello * passo, rettangolo.Width, rettangolo.Height), raggio);
            using var pennello = new SolidBrush(Color.FromArgb(7, 16, 24, 40));
            grafica.FillPath(pennello, ombra);
        }
        // The card is filled after the shadows, so it hides them except for the shifted lower rim.
        // The anti-alias mode set above stays on the caller's Graphics.
        using var scheda = CreateRoundedRectPath(rettangolo, raggio);
        grafica.FillPath(Brushes.White, scheda);
        using var bordo = new Pen(Border);
        grafica.DrawPath(bordo, scheda);
    }

    public static readonly Color PrimaryDark = Color.FromArgb(27, 42, 74);
    public static readonly Color Primary = Color.FromArgb(48, 73, 122);
    public static readonly Color Accent = Color.FromArgb(0xC9, 0xA2, 0x27);
    public static readonly Color AccentLight = Color.FromArgb(0xEE, 0xCC, 0x66);
    public static readonly Color Background = Color.FromArgb(0xF4, 0xF6, 0xF9);
    public static readonly Color White = Color.White;
    public static readonly Color Border = Color.FromArgb(0xDD, 0xE2, 0xE9);
    public static readonly Color BorderLight = Color.FromArgb(0xEC, 0xEF, 0xF3);
    public static readonly Color TextPrimary = Color.FromArgb(31, 41, 55);
    public static readonly Color TextMuted = Color.FromArgb(107, 114, 128);
    public static readonly Color TextDisabled = Color.FromArgb(0xA5, 0xAB, 0xB4);
    public static readonly Color InfoBackground = Color.FromArgb(230, 240, 252);
    public static readonly Color SurfaceLight = Color.FromArgb(250, 251, 253);
    public static readonly Color Surface = Color.FromArgb(242, 245, 249);
    public static readonly Color WarningBackground = Color.FromArgb(254, 238, 214);
    public static readonly Color WarningBorder = Color.FromArgb(249, 205, 140);
    public static readonly Color WarningText = Color.FromArgb(190, 92, 0);
    public static readonly Color SuccessBackground = Color.FromArgb(223, 244, 229);
    public static readonly Color SuccessBorder = Color.FromArgb(160, 215, 177);
    public static readonly Color SuccessText = Color.FromArgb(22, 121, 62);
    public static readonly Color DangerBackground = Color.FromArgb(254, 243, 243);
    public static readonly Color DangerBorder = Color.FromArgb(240, 168, 168);
    public static readonly Color DangerText = Color.FromArgb(206, 44, 49);
    public static readonly Color WaitAmber = Color.FromArgb(232, 172, 12);
    public static readonly Color AmberStrong = Color.FromArgb(236, 160, 22);
    public static readonly Color InfoText = Color.FromArgb(29, 78, 216);
    public static readonly Color HighlightBackground = Color.FromArgb(0xFF, 0xF8, 0xDB);
    public static readonly Color LinkBlue = Color.FromArgb(0, 84, 166);
    public static readonly Color BrownAccent = Color.FromArgb(0xA0, 0x3C, 0x00);

    public static void ApplyFormStyle(System.Windows.Forms.Form finestra)
    {
        finestra.BackColor = Background;
        // Each call assigns a new 9-point font built from NomeCarattere.
        finestra.Font = CreateFont(9f);
        // Any exception while building the icon is swallowed, so the form keeps its existing icon
        // and still opens.
        try
        {
            finestra.Icon = AppIcons.CreateAppIcon();
        }
        catch
        {
            /* icona opzionale */
        }
    }

    /// <summary>
    /// ComboBox uniformi: stile piano, campo bianco, testo scuro e font di corpo a 10.
    /// </summary>
    public static void ApplyComboBoxStyle(System.Windows.Forms.ComboBox combo)
    {
        combo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        combo.BackColor = Color.White;
        combo.ForeColor = TextPrimary;
        // The font is 10 points, one point larger than the 9-point form font that ApplyFormStyle
        // sets.
        combo.Font = CreateFont(10f);
    }
}
