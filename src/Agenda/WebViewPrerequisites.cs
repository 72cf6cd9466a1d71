using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Resources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Agenda;

/// <summary>
/// Controlli all'avvio: runtime WebView2, cartella dati scrivibile,
/// spazio libero e scrivibilita' della cartella locale.
/// </summary>
internal static class WebViewPrerequisites
{
    private const string ProductName = "StudioDesk View";
    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/consumer/";
    private const long MegaByte = 1024L * 1024;

    /// <summary>Controlli prima di avviare. Ritorna false se manca il runtime
    /// WebView2 o se la cartella dati non e' scrivibile.</summary>
    public static bool CheckPrerequisites()
    {
        // 1) WebView2 runtime: senza non si parte
        string version = null;
        // Any exception from the runtime probe is treated the same as no installed runtime.
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
        if (string.IsNullOrEmpty(version))
        {
            if (MessageBox.Show(Resources2.Texts.g(), Resources2.Texts.H(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(Resources2.Texts.h()) { UseShellExecute = true }); } catch { }
            }
            // Startup is refused whether or not the user chose to open the download page.
            return false;
        }

        // 2) cartella dati configurata raggiungibile e scrivibile: errore chiaro
        //    invece del crash criptico di WebView2
        if (!IsWritable(ProfileStore.CartellaBase))
        {
            MessageBox.Show(Resources2.Texts.I() + ProfileStore.CartellaBase, Resources2.Texts.H(),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // 3) applicazione locale: spazio libero e scrivibilita'
        var problems = new System.Collections.Generic.List<string>();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            // The threshold is 500 × 1,048,576 = 524,288,000 bytes. If the drive cannot be
            // queried, no space problem is reported.
            if (new DriveInfo(Path.GetPathRoot(localAppData)).AvailableFreeSpace < 500L * MegaByte) problems.Add(Resources2.Texts.i());
        }
        catch { }
        if (!IsWritable(Path.Combine(localAppData, Resources2.Texts.J()))) problems.Add(Resources2.Texts.j());

        // The && short-circuit keeps the marker file from being written unless there is something
        // to report.
        if (problems.Count > 0 && !ReminderShownToday())
            MessageBox.Show(Resources2.Texts.K() + string.Join(Resources2.Texts.k(), problems.Select(problem => Resources2.Texts.LX() + problem)),
                Resources2.Texts.H(), MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Low space or an unwritable local folder only produces a warning and never blocks
        // startup.
        return true;
    }

    private static bool IsWritable(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A GUID in the probe name keeps the test from overwriting an existing file in the
            // folder.
            string probe = Path.Combine(folder, Resources2.Texts.L() + Guid.NewGuid().ToString(Resources2.Texts.l()) + Resources2.Texts.M());
            File.WriteAllText(probe, Resources2.Texts.m());
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Promemoria spazio libero, al piu' una volta al giorno.</summary>
    private static bool ReminderShownToday()
    {
        string markerFile = Path.Combine(ProfileStore.CartellaBase, Resources2.Texts.N());
        string today = DateTime.Now.ToString(Resources2.Texts.n());
        try
        {
            // A match with today's formatted date suppresses the warning. If reading or writing
            // the marker fails, this returns false, so the warning appears on every start.
            if (File.Exists(markerFile) && File.ReadAllText(markerFile).Trim() == today) return true;
            File.WriteAllText(markerFile, today);
        }
        catch { }
        return false;
    }

}
