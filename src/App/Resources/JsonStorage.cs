/*
 * Reads and writes the application's JSON files in a folder under LicenseManager.CartellaDati.
 * Load gives the caller's fallback when a file is missing or holds JSON null, and also after
 * moving an unreadable file aside. Save writes to a temporary file and then moves it over the
 * target. Each typed Load and Save pair fixes one file name and one fallback, and AgendaSettings
 * keeps its settings through the same pair.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Texts = Resources2.Texts;

namespace App.Resources;

public static class JsonStorage
{
    /// <summary>
    /// Recomputed on each access, so it follows the current value of LicenseManager.CartellaDati.
    /// </summary>
    public static string Cartella => Path.Combine(LicenseManager.CartellaDati, Texts.Dq());
    private static string PathOf(string fileName) => Path.Combine(Cartella, fileName);
    public static T Load<T>(string fileName, T fallback)
    {
        var path = PathOf(fileName);
        try
        {
            if (!File.Exists(path)) return fallback;
            // A file holding JSON null deserializes to null and also yields the fallback.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), SerializerOptions) ?? fallback;
        }
        catch
        {
            // An unreadable file is moved aside before the fallback is given, so no later save
            // overwrites what it holds; one that cannot be moved either gives the error.
            File.Move(path, path + ".illeggibile", true);
            return fallback;
        }
    }
    public static void Save<T>(string fileName, T value)
    {
        // The folder is created first because neither the write nor the move below creates missing
        // folders.
        Directory.CreateDirectory(Cartella);
        var path = PathOf(fileName);
        var temporary = path + Texts.M();
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, SerializerOptions));
        // The move replaces the target in one step, so an interrupted write leaves the old file at
        // path and only the temporary one incomplete.
        File.Move(temporary, path, true);
    }
    public static List<CaseFile> LoadEntries() => Load(Texts.Lb(), new List<CaseFile>());
    public static void SaveEntries(List<CaseFile> entries)
    {
        var path = PathOf(Texts.Lb());
        // The current file is copied to a second name before it is replaced, which keeps one
        // earlier generation. The first save, with no file yet, copies nothing.
        if (File.Exists(path)) File.Copy(path, PathOf(Texts.LC()), true);
        Save(Texts.Lb(), entries);
    }
    public static List<CaseSummary> LoadRecords() => Load(Texts.Lc(), new List<CaseSummary>());
    public static void SaveRecords(List<CaseSummary> records) => Save(Texts.Lc(), records);
    public static CourtIndexState LoadCourtIndex() => Load(Texts.LD(), new CourtIndexState());
    public static void SaveCourtIndex(CourtIndexState state) => Save(Texts.LD(), state);
    /// <summary>
    /// Output is indented, non-ASCII letters are written as they are rather than escaped, and
    /// property names are matched without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true };
    public sealed class CourtIndexState
    {
        public Dictionary<string, string> Corti { get; set; } = new();
        public string UltimaCompleta { get; set; } = Texts.E();
    }
    public static Dictionary<string, string> LoadStringMap() => Load(Texts.Ld(), new Dictionary<string, string>());
    public static void SaveStringMap(Dictionary<string, string> map) => Save(Texts.Ld(), map);
    public static Dictionary<string, string> LoadCaseFolders() => Load(Texts.LE(), new Dictionary<string, string>());
    public static void SaveCaseFolders(Dictionary<string, string> map) => Save(Texts.LE(), map);
    public static Dictionary<string, string> LoadTertiaryMap() => Load(Texts.Le(), new Dictionary<string, string>());
    public static void SaveTertiaryMap(Dictionary<string, string> map) => Save(Texts.Le(), map);
    public static Dictionary<string, Dictionary<string, string>> LoadNestedMap() => Load(Texts.LF(), new Dictionary<string, Dictionary<string, string>>());
    public static void SaveNestedMap(Dictionary<string, Dictionary<string, string>> map) => Save(Texts.LF(), map);
    public static string WriteTimestampedFile(string content)
    {
        var folder = Path.Combine(Cartella, Texts.Lf());
        Directory.CreateDirectory(folder);
        // The file name comes from the current time, and the full path is returned to the caller.
        var path = Path.Combine(folder, DateTime.Now.ToString(Texts.LG()) + Texts.ap());
        File.WriteAllText(path, content);
        return path;
    }
}
/// <summary>
/// Agenda and calendar settings are saved as one JSON object. System.Text.Json builds it with the
/// parameterless constructor and sets only the properties found in the file, so any property
/// missing there keeps the field default below, such as 60 for DurataMinuti.
/// </summary>
public sealed class AgendaSettings
{
    public string CartellaPratiche { get => cartellaPratiche; set => cartellaPratiche = value; }
    public string Sottocartella { get => sottocartella; set => sottocartella = value; }
    public string ModoNome { get => modoNome; set => modoNome = value; }
    public bool UsaAgendaLegale { get => usaAgendaLegale; set => usaAgendaLegale = value; }
    public bool ConfermaInformativa { get => confermaInformativa; set => confermaInformativa = value; }
    public string Calendario { get => calendario; set => calendario = value; }
    public bool CalendarioScelto { get => calendarioScelto; set => calendarioScelto = value; }
    public bool SincronizzaAutomatico { get => sincronizzaAutomatico; set => sincronizzaAutomatico = value; }
    /// <summary>
    /// Placeholders sit in braces. This template includes {rg}, while EventTitleTemplate below
    /// omits it.
    /// </summary>
    public const string EventTitleFullTemplate = "{ora} - {corte}, SEZ. {sez}, {rg}, {ricorrente} C/ {resistente} - {tipo}";
    public string TitoloEvento { get => titoloEvento; set => titoloEvento = value; }
    public int DurataMinuti { get => durataMinuti; set => durataMinuti = value; }
    public bool EventoConOrario { get => eventoConOrario; set => eventoConOrario = value; }
    public const string EventTitleTemplate = "{ora} - {corte}, SEZ. {sez}, {ricorrente} C/ {resistente} - {tipo}";
    public bool TerminiDeposito { get => terminiDeposito; set => terminiDeposito = value; }
    public bool TerminiSospensiva { get => terminiSospensiva; set => terminiSospensiva = value; }
    public bool SincronizzaPassate { get => sincronizzaPassate; set => sincronizzaPassate = value; }
    public Dictionary<string, string> SigleCorti { get => sigleCorti; set => sigleCorti = value; }
    public string Promemoria { get => promemoria; set => promemoria = value; }
    public string Colore { get => colore; set => colore = value; }
    private const string SharedCalendarName = "Calendario Condiviso";
    private string cartellaPratiche = Texts.E();
    private string sottocartella = Texts.E();
    private string modoNome = Texts.FB();
    private bool usaAgendaLegale;
    private bool confermaInformativa = true;
    private string calendario = Texts.E();
    private bool calendarioScelto;
    private bool sincronizzaAutomatico = true;
    private string titoloEvento = Texts.eo();
    private int durataMinuti = 60;
    private bool eventoConOrario;
    private bool terminiDeposito = true;
    private bool terminiSospensiva;
    private bool sincronizzaPassate;
    private Dictionary<string, string> sigleCorti = new();
    private string promemoria = Texts.E();
    private string colore = Texts.E();
    public static AgendaSettings Load()
    {
        var settings = JsonStorage.Load(Texts.Lg(), new AgendaSettings());
        // A stored calendar equal to the value from Texts.LH() is cleared back to the value every
        // new instance starts with.
        if (settings.Calendario == Texts.LH()) settings.Calendario = Texts.E();
        return settings;
    }
    /// <summary>
    /// Writes the whole object through the same temporary-file-then-move path as every other file
    /// here.
    /// </summary>
    public void Save() => JsonStorage.Save(Texts.Lg(), this);
}
