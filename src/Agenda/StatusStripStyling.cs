namespace Agenda;

/// <summary>Barra di stato nello stile del programma: bianca, testo attenuato, filo in alto, senza maniglia.</summary>
public static class StatusStripStyling
{
    public static void StyleStatusStrip(StatusStrip barra)
    {
        barra.BackColor = Theme.White;
        barra.ForeColor = Theme.TextMuted;
        barra.Font = Theme.CreateFont(9f);
        barra.SizingGrip = false;
        barra.Padding = new Padding(8, 2, 8, 2);
        barra.Paint += (_, e) =>
        {
            using var filo = new Pen(Theme.Border);
            e.Graphics.DrawLine(filo, 0, 0, barra.Width, 0);
        };
    }
}
