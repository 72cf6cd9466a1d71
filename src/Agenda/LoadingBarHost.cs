namespace Agenda;

/// <summary>
/// Barra di avanzamento nella barra di stato: una voce della barra che ospita una ProgressBar
/// (Style, Maximum, Value), a scorrimento continuo finché il totale non è noto.
/// </summary>
public class LoadingBarHost : ToolStripProgressBar
{
    public LoadingBarHost()
    {
        Style = ProgressBarStyle.Marquee;
        Margin = new Padding(8, 3, 8, 3);
    }
}
