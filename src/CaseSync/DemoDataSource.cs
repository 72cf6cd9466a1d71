/*
 * Serves sample cases from an embedded JSON resource, turning the day offsets it holds into date
 * strings relative to a reference date fixed at construction. Cases are loaded lazily on the first
 * GetCases and cached; SetCases only replaces that in-memory cache and writes nothing, so edits
 * last as long as the instance.
 */
using System.Text.Json;
using Resources;
using App2;

namespace CaseSync;

/// <summary>Provenienza demo: espone i dati di esempio al livello dati.</summary>
public sealed class DemoDataSource(DateTime? oggi = null) : IDataSource
{
    public bool Demo => true;

    private List<CaseFile>? cases;
    /// <summary>
    /// Only the date part is kept, so all offsets count from midnight of the reference day.
    /// </summary>
    private readonly DateTime referenceDate = (oggi ?? DateTime.Today).Date;   // data relativa di riferimento

    /// <summary>
    /// Returns a new list over the cached CaseFile objects: adding or removing entries does not
    /// touch the cache, but editing an entry does.
    /// </summary>
    public List<CaseFile> GetCases() => (cases ??= LoadCases(referenceDate)).ToList();
    /// <summary>
    /// Copies the incoming list so later changes to the caller's list do not reach the cache.
    /// </summary>
    public void SetCases(List<CaseFile> items) => cases = items.ToList();

    /// <summary>Carica e deserializza la risorsa demo, ricalcolando le date assolute relative a <paramref name="baseDate"/>.</summary>
    public static List<CaseFile> LoadCases(DateTime baseDate)
    {
        using Stream stream = typeof(DemoDataSource).Assembly.GetManifestResourceStream(Labels.UF()) ?? throw new InvalidOperationException(Labels.Uf());
        // Deserializing a JSON null yields an empty list; a missing resource throws
        // InvalidOperationException just above.
        JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true };
        return (JsonSerializer.Deserialize<List<CaseDto>>(stream, options) ?? new()).Select(dto =>
        {
            // Adds a signed day offset to the base date: an offset of -10 gives ten days before
            // it, 5 gives five days after.
            string FormatDate(int days) => baseDate.AddDays(days).ToString(Labels.aa());
            // The first event always describes the hearing; Parti, Stato and Dettaglio are
            // composed from the same resource fields.
            CaseFile result = new CaseFile
            {
                Corte = dto.Corte, Registro = dto.Registro, Numero = dto.Numero, Anno = dto.Anno, Tipo = dto.Tipo,
                Proponente = dto.Proponente, Resistente = dto.Resistente, Parti = dto.Proponente + Labels.Kd() + dto.Resistente,
                Depositato = FormatDate(dto.DepositatoGiorni), Sezione = dto.Sezione, Valore = dto.Valore,
                Stato = $"{Labels.uL()}{dto.Sezione}{Labels.ul()}{FormatDate(dto.Udienza.Giorni)}{Labels.uK()}{dto.Udienza.Ora}",
                Dettaglio = new() { dto.Corte ?? Labels.j(), $"{dto.Registro}{Labels.X()}{dto.Numero}{Labels.kD()}{dto.Anno}", Labels.uM() + dto.Oggetto, Labels.um() + dto.Proponente, Labels.uN() + dto.Resistente, Labels.un() + dto.Valore, Labels.uO() },
                Aggiornato = DateTime.Now.ToString(Labels.gI()),
                Eventi = { new CaseEvent { Data = FormatDate(dto.Udienza.Giorni), Descrizione = Labels.GR() + FormatDate(dto.Udienza.Giorni) + Labels.uK() + dto.Udienza.Ora + Labels.uk() + dto.Sezione + Labels.Br() + dto.Udienza.Discussione } }
            };
            // Filing events are appended after the hearing event, in resource order.
            foreach (Filing filing in dto.Depositi)
                result.Eventi.Add(new CaseEvent { Data = FormatDate(filing.Giorni), Descrizione = Labels.hl() + filing.Atto + Labels.Br() + filing.Parte });
            return result;
        }).ToList();
    }

    /// <summary>
    /// Shape of one resource entry; the int fields are day offsets, not absolute dates.
    /// </summary>
    private sealed record CaseDto(string Corte, string Registro, string Numero, string Anno, string Tipo, string Oggetto, string Proponente, string Resistente, string Sezione, string Valore, int DepositatoGiorni, Hearing Udienza, List<Filing> Depositi);
    private sealed record Hearing(int Giorni, string Ora, string Discussione);
    private sealed record Filing(int Giorni, string Atto, string Parte);
}
