using Resources;

namespace App2;

/// <summary>Modalità demo: punto di montaggio della fonte demo, dati sempre in una cartella temporanea (mai la cartella reale), azzeramento a uscita.</summary>
public static class DemoMode
{
    /// <summary>Argomento da riga di comando con cui si attiva la demo.</summary>
    public const string DemoSwitch = "--demo";
    /// <summary>Testata che distingue i dati di esempio da quelli reali.</summary>
    public const string DemoBanner = "DEMO – dati di esempio";

    /// <summary>Vero finché si è in demo.</summary>
    public static bool Attiva { get; private set; }

    /// <summary>Cartella temporanea in uso in demo (vuoto fuori demo).</summary>
    public static string Cartella { get; private set; } = Labels.j();

    /// <summary>Attiva la demo: cartella temporanea propria e fonte demo.</summary>
    public static void Activate()
    {
        // A second call does nothing, so only one folder and one exit handler exist per
        // activation.
        if (Attiva) return;
        // First 8 characters of a new Guid give each run its own folder.
        Cartella = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Labels.No() + System.Guid.NewGuid().ToString(Labels.CH())[..8]);
        System.IO.Directory.CreateDirectory(Cartella);
        Attiva = true;
        LocalStore.Fonte = new global::CaseSync.DemoDataSource();                     // data relativa a oggi
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Deactivate();          // azzeramento a uscita
    }

    /// <summary>Disattiva e cancella la cartella temporanea. Idempotente.</summary>
    public static void Deactivate()
    {
        if (!Attiva) return;
        string folder = Cartella;
        // State is reset before deleting, so a failed delete still leaves the real source in
        // place, and a repeat call returns early.
        Attiva = false;
        Cartella = Labels.j();
        LocalStore.Fonte = new global::CaseSync.CaseListStorage();                    // torna alla fonte reale
        // Up to three tries, pausing 300 ms after each failure. If all fail, the folder stays and
        // no error is raised.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true); }
            catch { System.Threading.Thread.Sleep(300); continue; }
            break;
        }
    }
}
