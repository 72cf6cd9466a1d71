using System.Diagnostics;
using App.Resources;

namespace Agenda;

/// <summary>
/// Cartelle dei dati: la cartella di base, quelle dei profili e il profilo in uso.
/// </summary>
public static class ProfileStore
{
    /// <summary>Argomento della riga di comando che sceglie il profilo in uso.</summary>
    private const string ProfileArgument = "--profilo=";

    /// <summary>Il profilo indicato sulla riga di comando; null se non è indicato.</summary>
    private static readonly string? Argomento =
        Environment.GetCommandLineArgs().Skip(1).Where(a => a.StartsWith(ProfileArgument)).Select(a => a.Substring(ProfileArgument.Length)).LastOrDefault();

    /// <summary>Cartella di base dei dati, sotto i dati applicativi dell'utente.</summary>
    public static string CartellaBase =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LicenseManager.DefaultProductName);

    /// <summary>Cartella del browser incorporato per il profilo in uso.</summary>
    public static string CartellaBrowser => Path.Combine(LicenseManager.CartellaDati, "Browser");

    /// <summary>Identificativo del profilo in uso; vuoto senza profilo.</summary>
    public static string Attivo { get; private set; } = Argomento ?? "";

    /// <summary>Vero se la riga di comando non indica il profilo: all'avvio lo si sceglie tra quelli salvati.</summary>
    public static bool DaScegliere => Argomento == null;

    /// <summary>Cartella dei dati di un profilo.</summary>
    public static string GetUserFolder(string id) => Path.Combine(CartellaBase, "Profili", id);

    /// <summary>I profili salvati, uno per cartella, con l'abbonamento registrato in ciascuna.</summary>
    public static List<Subscription> ReadProfiles()
    {
        var cartella = Path.Combine(CartellaBase, "Profili");
        if (!Directory.Exists(cartella)) return new();
        return Directory.GetDirectories(cartella).Select(Path.GetFileName).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).Select(id =>
        {
            var abbonamento = new DepositClient(Resources2.Texts.f(), GetUserFolder(id), Resources2.Texts.GQ());
            return new Subscription(id, abbonamento.Nome, abbonamento.CodiceFiscale, DepositClient.ParseStatus(abbonamento.UltimoStato).Messaggio);
        }).ToList();
    }

    /// <summary>Usa il profilo dato (vuoto: nessun profilo) per questa esecuzione, senza salvarlo.</summary>
    public static void WithTemporaryProfile(string id) => Attivo = id;

    /// <summary>Riavvia il programma sul profilo in uso e chiude questa istanza.</summary>
    public static void Restart()
    {
        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "\"" + ProfileArgument + Attivo + "\"") { UseShellExecute = false });
        Application.Exit();
    }

    /// <summary>Cancella la cartella di un profilo; quella del profilo in uso è aperta e non si cancella.</summary>
    public static void DeleteProfile(string id)
    {
        if (id == Attivo) throw new InvalidOperationException("Il profilo in uso non si può cancellare.");
        Directory.Delete(GetUserFolder(id), true);
    }
}
