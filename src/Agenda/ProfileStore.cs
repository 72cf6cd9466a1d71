using App.Resources;

namespace Agenda;

/// <summary>
/// Cartelle dei dati: la cartella di base, quelle dei profili e il profilo in uso.
/// </summary>
public static class ProfileStore
{
    /// <summary>Argomento della riga di comando che sceglie il profilo in uso.</summary>
    private const string ProfileArgument = "--profilo=";

    /// <summary>Cartella di base dei dati, sotto i dati applicativi dell'utente.</summary>
    public static string CartellaBase =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LicenseManager.DefaultProductName);

    /// <summary>Cartella del browser incorporato per il profilo in uso.</summary>
    public static string CartellaBrowser => Path.Combine(LicenseManager.CartellaDati, "Browser");

    /// <summary>Identificativo del profilo in uso; vuoto senza profilo.</summary>
    public static string Attivo { get; private set; } =
        Environment.GetCommandLineArgs().Skip(1).Where(a => a.StartsWith(ProfileArgument)).Select(a => a.Substring(ProfileArgument.Length)).LastOrDefault() ?? "";

    /// <summary>Cartella dei dati di un profilo.</summary>
    public static string GetUserFolder(string id) => Path.Combine(CartellaBase, "Profili", id);
}
