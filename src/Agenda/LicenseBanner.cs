/*
 * Paints a rounded box whose fill, border and glyph colour follow the single valida flag set by
 * ShowStatus. The labels are transparent, so the painted box shows through them.
 */
using PttStile;

namespace Agenda;

/// <summary>
/// Riquadro della licenza sotto i pulsanti del portale: verde se valida, rosso altrimenti,
/// con la dicitura della licenza e la riga dell'intestatario.
/// </summary>
public class LicenseBanner : Panel
{
    private readonly Label dicitura = new() { Dock = DockStyle.Top, AutoSize = false, Height = 26, TextAlign = ContentAlignment.BottomLeft, Font = Theme.CreateFallbackFont(10f), BackColor = Color.Transparent };
    private readonly Label intestatario = new() { Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.TopLeft, Font = Theme.CreateFont(9.5f), ForeColor = Theme.TextMuted, BackColor = Color.Transparent };
    private bool valida;

    public LicenseBanner()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Size = new Size(420, 68);
        Margin = new Padding(0, 16, 0, 8);
        // A left padding of 44 keeps the labels clear of the glyph, which OnPaint draws from x 12
        // to x 34.
        Padding = new Padding(44, 8, 12, 8);
        BackColor = Theme.Background;
        // Top docking runs in reverse of the adding order, so dicitura, added last, sits on top,
        // with intestatario below it.
        Controls.Add(intestatario);
        Controls.Add(dicitura);
    }

    /// <summary>Mostra lo stato della licenza: validità, dicitura e intestatario.</summary>
    public void ShowStatus(bool valida, string testo, string titolare)
    {
        this.valida = valida;
        dicitura.Text = testo;
        dicitura.ForeColor = valida ? Theme.SuccessText : Theme.DangerText;
        intestatario.Text = titolare;
        // The box colours are applied only in OnPaint, so the control must repaint when valida
        // changes.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The outline is inset by half a pixel and is 1.5 pixels smaller than the control, so the
        // antialiased border stays inside it. At 420 by 68, the path is 418.5 by 66.5.
        using (var riquadro = Theme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
        using (var sfondo = new SolidBrush(valida ? Theme.SuccessBackground : Theme.DangerBackground))
        using (var bordo = new Pen(valida ? Theme.SuccessBorder : Theme.DangerBorder))
        {
            e.Graphics.FillPath(sfondo, riquadro);
            e.Graphics.DrawPath(bordo, riquadro);
        }
        // The glyph is centred vertically: at a height of 68, the 22-pixel glyph starts at y 23.
        GlyphPainter.DrawGlyph(e.Graphics, Glifo.Licenza, new RectangleF(12, (Height - 22) / 2f, 22, 22), valida ? Theme.SuccessText : Theme.DangerText);
    }
}
