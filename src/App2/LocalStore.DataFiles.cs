/*
 * Typed load and save pairs, each bound to one fixed file name from Labels, built on the generic
 * LoadJson and SaveJson of the other LocalStore part. Every loader passes a freshly built empty
 * collection or default settings as fallback, so a missing or unreadable file yields an empty
 * value, not an error. Every save rewrites its whole file. WriteExportFile stores free text in an
 * export subfolder of the same data folder.
 */
using Resources;

namespace App2;

public static partial class LocalStore
{
    /// <summary>
    /// The fallback is a new list on each call, so callers can mutate the result freely; nothing is
    /// stored until SaveItems is called.
    /// </summary>
    public static List<CaseSummary> LoadItems() => LoadJson(Labels.NP(), new List<CaseSummary>());
    public static void SaveItems(List<CaseSummary> items) => SaveJson(Labels.NP(), items);

    public static AppSettings LoadSettings() => LoadJson(Labels.Np(), new AppSettings());
    public static void SaveSettings(AppSettings settings) => SaveJson(Labels.Np(), settings);

    public static Dictionary<string, string> LoadCourtMap() => LoadJson(Labels.NQ(), new Dictionary<string, string>());
    public static void SaveCourtMap(Dictionary<string, string> map) => SaveJson(Labels.NQ(), map);

    public static Dictionary<string, string> LoadCaseMap() => LoadJson(Labels.Nq(), new Dictionary<string, string>());
    public static void SaveCaseMap(Dictionary<string, string> map) => SaveJson(Labels.Nq(), map);

    public static Dictionary<string, string> LoadFlagMap() => LoadJson(Labels.NR(), new Dictionary<string, string>());
    public static void SaveFlagMap(Dictionary<string, string> map) => SaveJson(Labels.NR(), map);

    /// <summary>
    /// The outer key maps to an inner string map; the whole nested structure is read and rewritten
    /// as one file.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> LoadNestedMap() => LoadJson(Labels.Nr(), new Dictionary<string, Dictionary<string, string>>());
    public static void SaveNestedMap(Dictionary<string, Dictionary<string, string>> map) => SaveJson(Labels.Nr(), map);

    /// <summary>Scrive il testo in un file datato nella sottocartella di esportazione e ne restituisce il percorso.</summary>
    public static string WriteExportFile(string text)
    {
        // The subfolder is created first because File.WriteAllText does not create missing
        // directories.
        string folder = Path.Combine(Cartella, Labels.NS()); Directory.CreateDirectory(folder);
        // The file name is the local time in the Labels format plus a suffix, so two exports
        // falling in the same formatted time produce one path, and the later write overwrites the
        // earlier.
        string path = Path.Combine(folder, DateTime.Now.ToString(Labels.Ns()) + Labels.ci());
        File.WriteAllText(path, text);
        return path;
    }
}
