/*
 * Turns a drop-down list ComboBox into a flat control whose closed face is repainted by hand after
 * each native paint and whose list entries are owner-drawn. DrawFrame reads focus, hover and
 * selection state, so the mouse, focus and selection overrides only invalidate to request a new
 * paint. Item height is set unscaled in the constructor and again, DPI-scaled, once the handle
 * exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Agenda;

/// <summary>
/// ComboBox a discesa dipinto da zero: bordo arrotondato, freccia e voci
/// disegnate a mano.
/// </summary>
public class StyledComboBox : ComboBox {
    /// <summary>
    /// Set by mouse enter and leave; only the border color of the closed face depends on it.
    /// </summary>
    private bool isHovered;

    public StyledComboBox() {
        // With DropDownList nothing can be typed, so the face only ever shows the selected item,
        // which DrawFrame renders itself.
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed;
        Font = Theme.CreateFont(10f);
        BackColor = Color.White;
        ForeColor = Theme.TextPrimary;
        ItemHeight = 26;
        Margin = new Padding(4);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Rescaled here because the DPI scale is read from the control once it has a handle.
        ItemHeight = Theme.ScaleForDpi(this, 26);
    }

    protected override void OnMouseEnter(EventArgs e) {
        isHovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        isHovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnSelectedIndexChanged(EventArgs e) {
        base.OnSelectedIndexChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e) {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        // Index -1 arrives when there is no item to draw; nothing is painted for it.
        if (e.Index < 0) {
            return;
        }

        // Only a selected row in the open list gets the highlight; ComboBoxEdit marks the closed
        // face, which stays white even when selected.
        using (SolidBrush background = new(
                   (e.State & DrawItemState.Selected) != 0 &&
                   (e.State & DrawItemState.ComboBoxEdit) == 0
                       ? Theme.InfoBackground
                       : Color.White)) {
            e.Graphics.FillRectangle(background, e.Bounds);
        }

        Rectangle textBounds = new(e.Bounds.X + Theme.ScaleForDpi(this, 8f), e.Bounds.Y, e.Bounds.Width - Theme.ScaleForDpi(this, 8f),
            e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, textBounds, Theme.TextPrimary,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    protected override void WndProc(ref Message m) {
        // The base paints first, then the custom face is drawn over the native border and arrow
        // through a Graphics from the window handle. IsHandleCreated keeps the read of Handle from
        // forcing a handle into being.
        base.WndProc(ref m);
        if (m.Msg == 0x0F && IsHandleCreated) {
            using Graphics graphics = Graphics.FromHwnd(Handle);
            DrawFrame(graphics);
        }
    }

    private void DrawFrame(Graphics graphics) {
        float scale = Theme.GetDpiScale(this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The whole client area is filled with the parent's color first so the corners outside the
        // rounded frame blend into the background.
        using (SolidBrush background = new(Parent != null ? Parent.BackColor : Theme.Background)) {
            graphics.FillRectangle(background, ClientRectangle);
        }

        using (GraphicsPath frame = Theme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6 * scale))
        using (Pen borderPen = new(Focused ? Theme.Accent : isHovered ? Color.FromArgb(188, 198, 212) : Theme.Border)) {
            graphics.FillPath(Brushes.White, frame);
            graphics.DrawPath(borderPen, frame);
        }

        // With no selection the face shows the text from Resources2.Texts.E() instead.
        string text = SelectedIndex >= 0 ? GetItemText(SelectedItem!) : Resources2.Texts.E();
        // Text starts 10 scaled pixels in and ends 28 before the right edge, leaving room for the
        // arrow. Math.Max keeps the width at least 1 on a tiny control.
        TextRenderer.DrawText(graphics, text, Font,
            new Rectangle((int)(10 * scale), 0, Math.Max(1, Width - (int)(38 * scale)), Height),
            Enabled ? Theme.TextPrimary : Theme.TextDisabled,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // At scale 1 and Height 30 the chevron's points are (x-4.5, 13), (x, 17.5) and (x+4.5,
        // 13), a downward V centred 18 pixels from the right edge.
        float arrowX = Width - 18 * scale;
        float arrowY = Height / 2f;
        using Pen arrowPen = new(Theme.TextMuted, 1.6f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(arrowPen, new[] { new PointF(arrowX - 4.5f * scale, arrowY - 2 * scale), new PointF(arrowX, arrowY + 2.5f * scale),
            new PointF(arrowX + 4.5f * scale, arrowY - 2 * scale) });
    }
}
