/*
 * Draws a rounded white frame with a search glyph on the left and hosts a borderless TextBox to
 * the glyph's right, so the panel reads as one input. Clicking the panel hands focus to the inner
 * box. The inner box's focus changes repaint the panel so the border swaps colors. Once the box's
 * window handle exists, the placeholder is set on it as a native cue banner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PttStile;

namespace Agenda;

/// <summary>
/// Casella di ricerca arrotondata con lente a sinistra e testo segnaposto.
/// </summary>
public class SearchBox : Panel {
    /// <summary>
    /// Public so callers can read the typed text and hook its events directly; the panel only sets
    /// its look and position.
    /// </summary>
    public TextBox Input;
    private string placeholder;

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    public SearchBox(string suggerimento) {
        placeholder = suggerimento;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
        Cursor = Cursors.IBeam;
        Input = new TextBox {
            BorderStyle = BorderStyle.None,
            Font = Theme.CreateFont(10f),
            BackColor = Color.White,
            ForeColor = Theme.TextPrimary
        };
        // The cue banner needs Input's window handle, so it is sent from HandleCreated rather than
        // from this constructor.
        Input.HandleCreated += OnInputHandleCreated;
        Input.GotFocus += OnInputGotFocus;
        Input.LostFocus += OnInputLostFocus;
        Controls.Add(Input);
        Size = new Size(320, 36);
        Margin = new Padding(4, 4, 8, 4);
    }

    /// <summary>
    /// Clicks on the frame or glyph area outside Input still move the caret into the text box.
    /// </summary>
    protected override void OnClick(EventArgs e) {
        Input.Focus();
        base.OnClick(e);
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        float scale = Theme.GetDpiScale(this);
        // Example at scale 1 and width 320: Input starts at x=36, just right of the 17-pixel glyph
        // drawn at x=12, and is 274 wide, leaving 10 on the right. Math.Max keeps at least 10
        // pixels on a very narrow panel.
        Input.SetBounds((int)(36 * scale), (Height - Input.Height) / 2, Math.Max(10, Width - (int)(46 * scale)),
            Input.Height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        float scale = Theme.GetDpiScale(this);
        // Corners outside the rounded frame take the parent's color, so the box looks rounded on
        // any background.
        graphics.Clear(Parent != null ? Parent.BackColor : Theme.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath frame = Theme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6 * scale))
        using (Pen borderPen = new(Input.Focused ? Theme.Accent : Theme.Border)) {
            graphics.FillPath(Brushes.White, frame);
            graphics.DrawPath(borderPen, frame);
        }
        GlyphPainter.DrawGlyph(graphics, Glifo.Cerca, new RectangleF(12 * scale, (Height - 17 * scale) / 2, 17 * scale, 17 * scale),
            Theme.TextMuted);
    }

    private void OnInputHandleCreated(object? sender, EventArgs e) {
        // 0x1501 is EM_SETCUEBANNER. A wParam of 1 keeps the placeholder visible while the box has
        // focus and is empty.
        // The cue banner is a Windows edit-control message; off Windows (Mono) there is no user32 to send it to.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        SendMessage(Input.Handle, 0x1501, 1, placeholder);
    }

    private void OnInputGotFocus(object? sender, EventArgs e) {
        Invalidate();
    }

    private void OnInputLostFocus(object? sender, EventArgs e) {
        Invalidate();
    }
}
