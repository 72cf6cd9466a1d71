/*
 * Paints a top-docked dark strip whose title is drawn by hand on the left, with a right-docked
 * flow panel for buttons; changing the text repaints the strip.
 */
namespace Agenda;

/// <summary>
/// Striscia d'intestazione: il testo a sinistra e, nel pannello ButtonPanel, i pulsanti allineati a destra.
/// </summary>
public class HeaderBar : Panel
{
    /// <summary>Pannello dei pulsanti, allineato a destra.</summary>
    public readonly FlowLayoutPanel ButtonPanel = new()
    {
        Dock = DockStyle.Right,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        BackColor = Color.Transparent,
        Padding = new Padding(0, 6, 8, 0)
    };

    public HeaderBar()
    {
        Dock = DockStyle.Top;
        Height = 56;
        BackColor = Theme.PrimaryDark;
        ForeColor = Theme.White;
        Font = Theme.CreateFont(11f, FontStyle.Bold);
        DoubleBuffered = true;
        ResizeRedraw = true;
        Controls.Add(ButtonPanel);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // The title is painted in OnPaint rather than by a child control, so without this the new
        // text would not appear until the next repaint.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The width leaves out ButtonPanel, so a long title ends in an ellipsis before the buttons
        // instead of running under them.
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(18, 0, Width - ButtonPanel.Width - 18, Height), ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}
