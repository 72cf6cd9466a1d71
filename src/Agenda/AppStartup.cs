/*
 * Applies process-wide WinForms settings: visual styles, GDI rather than GDI+ text in controls,
 * and per-monitor DPI awareness. These must run before any window is created.
 */
using System.Drawing.Drawing2D;

namespace Agenda;

internal static class AppStartup
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
