/*
 * Paints a row of browser-style tabs for an existing TabControl whose own headers are shrunk to
 * almost nothing. The TabControl keeps the pages and selection, while this strip provides the
 * visible headers. Attach must be called first; until then only the bottom border line is drawn.
 * Each paint lays the tabs out from page titles and glyphs and records their rectangles, which
 * hit-testing reads, so hover and clicks act on the tabs of the last paint. A click sets the
 * TabControl's SelectedIndex, and its SelectedIndexChanged event repaints the strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using PttStile;

namespace Agenda;

/// <summary>
/// TabControl in stile browser: schede tipo Chrome/Brave affiancate con le
/// icone. La selezione avviene per clic del mouse; il codice esistente
/// continua a interagire con un TabControl (TabPages, SelectedIndex,
/// SelectedIndexChanged) rimasto invisibile, così nessuna logica di
/// navigazione va riscritta.
/// </summary>
public class TabStrip : Control {
    private TabControl? tabControl;
    /// <summary>
    /// One glyph per tab position; pages beyond the end of this list get no glyph.
    /// </summary>
    private List<Glifo> glyphs = new();

    /// <summary>Numero massimo di schede disegnate nella barra.</summary>
    public int MaxTabs = int.MaxValue;

    /// <summary>
    /// Rebuilt on every paint; entry i is the rectangle of tab page i.
    /// </summary>
    private List<Rectangle> tabBounds = new();
    /// <summary>
    /// -1 means no tab is under the mouse.
    /// </summary>
    private int hoverIndex = -1;

    public TabStrip() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        BackColor = Theme.Background;
        Font = Theme.CreateFont(10.5f);
        Height = 48;
        Cursor = Cursors.Hand;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Set again once the handle exists so the height can be scaled by the control's DPI.
        Height = Theme.ScaleForDpi(this, 48);
    }

    public void Attach(TabControl control, Glifo[] icons) {
        tabControl = control;
        glyphs = new List<Glifo>(icons);
        // FlatButtons with a fixed item size of 0 by 1 collapses the TabControl's own headers so
        // only this strip shows them.
        control.Appearance = TabAppearance.FlatButtons;
        control.ItemSize = new Size(0, 1);
        control.SizeMode = TabSizeMode.Fixed;
        // Selection changes made elsewhere, including from code, also repaint the strip.
        control.SelectedIndexChanged += OnTabControlSelectedIndexChanged;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = Theme.GetDpiScale(this);
        // Cleared before the early return, so without an attached control hit-testing finds no
        // tab.
        tabBounds.Clear();
        using (Pen borderPen = new(Theme.Border)) {
            graphics.DrawLine(borderPen, 0, Height - 1, Width, Height - 1);
        }
        if (tabControl == null) {
            return;
        }

        int x = (int)(14 * scale);
        // The selected tab uses the font from CreateFallbackFont, created per paint and disposed
        // afterwards. Widths are measured with the font actually used, so the selected tab's width
        // can differ.
        using (Font boldFont = Theme.CreateFallbackFont(10.5f)) {
            for (int index = 0; index < Math.Min(tabControl.TabPages.Count, MaxTabs); index++) {
                string text = tabControl.TabPages[index].Text;
                bool selected = index == tabControl.SelectedIndex;
                Font font = selected ? boldFont : Font;
                Size textSize = TextRenderer.MeasureText(text, font);
                Glifo glyph = index < glyphs.Count ? glyphs[index] : Glifo.Nessuno;
                // Width is text width, plus 26 for a glyph, plus 24 of padding. Example at scale
                // 1: text 60 wide with a glyph gives 110, so a tab at x=14 is followed by the next
                // at 14+110+6 = 130.
                int width = textSize.Width + (glyph != Glifo.Nessuno ? (int)(26 * scale) : 0) + (int)(24 * scale);
                Rectangle bounds = new(x, 0, width, Height - 1);
                tabBounds.Add(bounds);
                // Selected takes priority over hover for the color.
                Color color = selected ? Theme.PrimaryDark : index == hoverIndex ? Theme.TextPrimary : Theme.TextMuted;
                float textX = x + 12 * scale;
                if (glyph != Glifo.Nessuno) {
                    GlyphPainter.DrawGlyph(graphics, glyph, new RectangleF(textX, (Height - 19 * scale) / 2, 19 * scale, 19 * scale),
                        selected ? Theme.PrimaryDark : color);
                    textX += 26 * scale;
                }
                TextRenderer.DrawText(graphics, text, font, new Rectangle((int)textX, 0, textSize.Width + 4, Height), color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                if (selected) {
                    // The accent underline is inset 6 on each side and 3 tall, ending on the
                    // bottom border line.
                    using (SolidBrush accentBrush = new(Theme.Accent))
                    using (GraphicsPath underline = Theme.CreateRoundedRectPath(
                        new RectangleF(x + 6 * scale, Height - 4 * scale, width - 12 * scale, 3 * scale), 1.5f * scale)) {
                        graphics.FillPath(accentBrush, underline);
                    }
                }

                x += width + (int)(6 * scale);
            }
        }
    }

    /// <summary>
    /// Linear search over the last paint's rectangles; returns -1 off any tab, including the
    /// 6-pixel gaps between tabs.
    /// </summary>
    private int HitTest(Point point) {
        for (int index = 0; index < tabBounds.Count; index++) {
            if (tabBounds[index].Contains(point)) {
                return index;
            }
        }

        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        int index = HitTest(e.Location);
        // Repaints only when the hovered tab changes, not on every mouse move.
        if (index != hoverIndex) {
            hoverIndex = index;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        hoverIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        int index = HitTest(e.Location);
        // Clicks between tabs or before Attach do nothing.
        if (index >= 0 && tabControl != null) {
            tabControl.SelectedIndex = index;
        }

        base.OnMouseClick(e);
    }

    private void OnTabControlSelectedIndexChanged(object? sender, EventArgs e) {
        Invalidate();
    }
}
