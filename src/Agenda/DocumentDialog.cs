using App.Resources;

namespace Agenda;

/// <summary>
/// Le scelte di cartella per i documenti di una pratica: sono quelle di FolderPicker.
/// </summary>
public static class DocumentDialog
{
    /// <summary>La cartella pratiche (salvata, dal profilo, o scelta ora); null se si annulla.</summary>
    public static string? EnsureRootFolder(IWin32Window proprietario, AgendaSettings impostazioni) => FolderPicker.ChoosePracticesFolder(proprietario, impostazioni);

    /// <summary>La cartella già associata alla pratica, se esiste ancora.</summary>
    public static string? GetCaseFolder(CaseFile pratica) => FolderPicker.FindSavedFolder(pratica);

    public static string? A(CaseFile pratica) => FolderPicker.FindSavedFolder(pratica);

    /// <summary>Sceglie (o rilegge) la cartella della pratica.</summary>
    public static string? A(IWin32Window proprietario, CaseFile pratica, AgendaSettings impostazioni, bool cambiaCartella, bool forzaSceltaManuale) =>
        FolderPicker.ChooseClientFolder(proprietario, pratica, impostazioni, cambiaCartella, forzaSceltaManuale);

    /// <summary>La cartella dei documenti dentro la cartella della pratica.</summary>
    public static string A(string cartellaPratica, AgendaSettings impostazioni) => FolderPicker.CombineSubfolder(cartellaPratica, impostazioni);
}
