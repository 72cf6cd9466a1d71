/*
 * JSON persistence in a subfolder of the license manager's data folder, plus a replaceable
 * IDataSource through which case lists are read and written. Reads never throw, while writes go
 * through a temporary file.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using Resources;

namespace App2;

/// <summary>Persistenza json nella cartella dati del modulo.</summary>
public static partial class LocalStore
{
    /// <summary>
    /// Output is indented, relaxed escaping leaves non-ASCII characters readable, and property
    /// names are matched case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Recomputed on each access, so a change to CartellaDati redirects later loads and saves.
    /// </summary>
    public static string Cartella => Path.Combine(App.Resources.LicenseManager.CartellaDati, Labels.Fy());

    private static string FilePath(string name) => Path.Combine(Cartella, name);

    public static T LoadJson<T>(string name, T fallback)
    {
        // A missing file, a JSON null literal or any read or parse exception all return the
        // fallback.
        try { string path = FilePath(name); return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), jsonOptions) ?? fallback : fallback; }
        catch { return fallback; }
    }

    public static void SaveJson<T>(string name, T value)
    {
        Directory.CreateDirectory(Cartella);
        // Writing a sibling temporary file and then moving it over the target with overwrite means
        // an interrupted write leaves the previous file intact.
        string path = FilePath(name), temp = path + Labels.Ch();
        File.WriteAllText(temp, JsonSerializer.Serialize(value, jsonOptions));
        File.Move(temp, path, true);
    }

    // ----------------- fonte dati -----------------

    private static IDataSource source = new global::CaseSync.CaseListStorage();
    /// <summary>
    /// Whatever is assigned here serves every later LoadCases and SaveCases call; DemoMode swaps it
    /// in and out.
    /// </summary>
    public static IDataSource Fonte { get => source; set => source = value; }
    public static List<CaseFile> LoadCases() => Fonte.GetCases();
    public static void SaveCases(List<CaseFile> cases) => Fonte.SetCases(cases);

    public sealed class AppSettings { public Dictionary<string, string> Corti { get; set; } = new(); public string UltimaCompleta { get; set; } = Labels.j(); }
}
