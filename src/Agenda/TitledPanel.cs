/*
 * Paints a shadowed card inside the panel, with an optional strip reserved below it. When Text is
 * set, it draws a title with an optional glyph at the card's top. UpdatePadding keeps child
 * controls inside the card and below the title, so it reruns when the handle is created and when
 * Text changes. Code that changes BottomOffset must call UpdatePadding itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PttStile;

namespace Agenda;

/// <summary>
/// Pannello a scheda: riquadro con ombra, titolo colorato con icona.
/// Lo sfondo viene dipinto con Graphics.Clear.
/// </summary>
public class TitledPanel : Panel {
    /// <summary>
    /// Glifo.Nessuno means no icon, and the title starts at the card's left inset.
    /// </summary>
    public Glifo TitleIcon;

    /// <summary>Spazio riservato in basso, escluso dal riquadro.</summary>
    public int BottomOffset;

    public TitledPanel() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Theme.Background;
        Font = Theme.CreateFont(9.5f);
    }

    public TitledPanel(string titolo, Glifo icona) : this() {
        Text = titolo;
        TitleIcon = icona;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        UpdatePadding();
    }

    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        UpdatePadding();
        Invalidate();
    }

    public void UpdatePadding() {
        float scale = Theme.GetDpiScale(this);
        // Top padding is 46 scaled pixels with a title and 10 without, and the bottom adds
        // BottomOffset. Example at scale 1.5 with a title and BottomOffset 12: left 21, top 69,
        // right 24, bottom 39.
        Padding = new Padding((int)(14 * scale), (int)((string.IsNullOrEmpty(Text) ? 10 : 46) * scale),
            (int)(16 * scale), (int)((14 + BottomOffset) * scale));
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        float scale = Theme.GetDpiScale(this);
        // The card is inset 3 on the left and 2 at the top, leaving 4 on the right and 5 below,
        // plus the BottomOffset strip.
        RectangleF card = new(3 * scale, 2 * scale, Width - 7 * scale, Height - 7 * scale - BottomOffset * scale);
        // A card this small is skipped, leaving only the cleared background.
        if (card.Width < 4 || card.Height < 4) {
            return;
        }
        Theme.DrawCardShadow(graphics, card, 8 * scale, scale);

        if (string.IsNullOrEmpty(Text)) {
            return;
        }
        float titleX = card.X + 15 * scale;
        if (TitleIcon != Glifo.Nessuno) {
            GlyphPainter.DrawGlyph(graphics, TitleIcon, new RectangleF(titleX, card.Y + 13 * scale, 19 * scale, 19 * scale), Theme.PrimaryDark);
            titleX += 27 * scale;
        }
        using (Font titleFont = Theme.CreateFallbackFont(11f)) {
            // The title box starts 6 scaled pixels below the card top, is 34 tall and ends 10
            // before the card's right edge; longer titles end in an ellipsis.
            TextRenderer.DrawText(graphics, Text, titleFont,
                new Rectangle((int)titleX, (int)(card.Y + 6 * scale), (int)(card.Right - titleX - 10 * scale), (int)(34 * scale)),
                Theme.PrimaryDark, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
