using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PttConsultazione.Core.Models;

public sealed class CaseEvent {
    private string _data = Resources.Labels.j();
    private string _descrizione = Resources.Labels.j();
    private string _primaVista;
    public string Data { get => _data; set => _data = value; }
    public string Descrizione { get => _descrizione; set => _descrizione = value; }
    public string PrimaVista { get => _primaVista; set => _primaVista = value; }

    /// <summary>
    /// Recomputed from Data on each read and not serialized. It is null when DateParser.ParseDay
    /// returns no value.
    /// </summary>
    [JsonIgnore]
    public System.Nullable<System.DateTime> Giorno => DateParser.ParseDay(Data);
    /// <summary>
    /// Entries with the same Data and Descrizione share a key.
    /// </summary>
    [JsonIgnore]
    public string Chiave => Data + Resources.Labels.hX() + Descrizione;
}

public sealed class CaseFile {
    private string _corte = Resources.Labels.j();
    private string _registro = Resources.Labels.j();
    private string _numero = Resources.Labels.j();
    private string _anno = Resources.Labels.j();
    private string _tipo = Resources.Labels.j();
    private string _parti = Resources.Labels.j();
    private string _proponente = Resources.Labels.j();
    private string _resistente = Resources.Labels.j();
    private string _depositato = Resources.Labels.j();
    private string _sezione = Resources.Labels.j();
    private string _valore = Resources.Labels.j();
    private string _stato = Resources.Labels.j();
    private System.Collections.Generic.List<string> _dettaglio = new System.Collections.Generic.List<string>();
    private System.Collections.Generic.List<CaseEvent> _eventi = new System.Collections.Generic.List<CaseEvent>();
    private string _ultimaNovita;
    private string _aggiornato;
    public string Corte { get => _corte; set => _corte = value; }
    public string Registro { get => _registro; set => _registro = value; }
    public string Numero { get => _numero; set => _numero = value; }
    public string Anno { get => _anno; set => _anno = value; }
    public string Tipo { get => _tipo; set => _tipo = value; }
    public string Parti { get => _parti; set => _parti = value; }
    public string Proponente { get => _proponente; set => _proponente = value; }
    public string Resistente { get => _resistente; set => _resistente = value; }
    public string Depositato { get => _depositato; set => _depositato = value; }
    public string Sezione { get => _sezione; set => _sezione = value; }
    public string Valore { get => _valore; set => _valore = value; }
    public string Stato { get => _stato; set => _stato = value; }
    public System.Collections.Generic.List<string> Dettaglio { get => _dettaglio; set => _dettaglio = value; }
    public System.Collections.Generic.List<CaseEvent> Eventi { get => _eventi; set => _eventi = value; }
    public string UltimaNovita { get => _ultimaNovita; set => _ultimaNovita = value; }
    public string Aggiornato { get => _aggiornato; set => _aggiornato = value; }

    /// <summary>
    /// Chiave includes Corte and Rg doesn't, so one register number at two courts
    /// gives two keys but a single Rg.
    /// </summary>
    [JsonIgnore] public string Chiave => $"{Corte}{Resources.Labels.hX()}{Registro}{Resources.Labels.hX()}{Numero}{Resources.Labels.kD()}{Anno}";
    [JsonIgnore] public string Rg => $"{Registro}{Resources.Labels.x()}{Numero}{Resources.Labels.kD()}{Anno}";
    [JsonIgnore] public string CorteBreve => DateParser.CorteBreve(Corte);

    /// <summary>
    /// Group numbers 1 to 5 follow the pattern from Labels.NZ(), so reordering its groups would
    /// shift the date, time, section and text. Events that don't match, or whose date doesn't
    /// parse, are skipped without error. Results are produced lazily, so Eventi must not change
    /// while they are enumerated.
    /// </summary>
    public IEnumerable<CaseHearing> Attivita() {
        foreach (CaseEvent evento in Eventi) {
            Match corrispondenza = CaseHearing.HearingPattern.Match(evento.Descrizione);
            if (!corrispondenza.Success) {
                continue;
            }
            System.Nullable<System.DateTime> giorno = DateParser.ParseDay(corrispondenza.Groups[1].Value);
            if (!giorno.HasValue) {
                continue;
            }
            System.DateTime momento = giorno.Value;
            // Without a time group the hearing keeps only the parsed day, and ConOra is false.
            bool conOra = corrispondenza.Groups[2].Success;
            if (conOra) {
                // Hours and minutes are added to the parsed day, so groups "9" and "30" move
                // it forward by 9 h 30 min.
                momento = momento.AddHours(int.Parse(corrispondenza.Groups[2].Value)).AddMinutes(int.Parse(corrispondenza.Groups[3].Value));
            }
            // Splitting into at most two parts keeps any later separator inside Esito. With no
            // separator, parti has one element and Esito takes Labels.j().
            string[] parti = corrispondenza.Groups[5].Value.Split(Resources.Labels.Br(), 2);
            yield return new CaseHearing(
                momento, conOra, corrispondenza.Groups[4].Value, parti[0], parti.Length > 1 ? parti[1] : Resources.Labels.j(), this
            );
        }
    }
}

public sealed record CaseHearing(System.DateTime Data, bool ConOra, string Sezione, string Discussione, string Esito, CaseFile Fascicolo) {
    /// <summary>
    /// Built once and shared by every call. A Regex instance can be used for matching from
    /// several threads.
    /// </summary>
    public static readonly Regex HearingPattern = new Regex(Resources.Labels.NZ(), RegexOptions.Compiled);
}

public sealed class CaseSummary {
    private string _regione = Resources.Labels.j();
    private string _nome = Resources.Labels.j();
    private string _codCom = Resources.Labels.j();
    private string _urlRicerca = Resources.Labels.j();
    public string Regione { get => _regione; set => _regione = value; }
    /// <summary>
    /// The JSON names "Corte" and "CodCom" map to these renamed properties, so changing them
    /// stops existing data from binding.
    /// </summary>
    [JsonPropertyName("Corte")]
    public string Nome { get => _nome; set => _nome = value; }
    [JsonPropertyName("CodCom")]
    public string CodCom { get => _codCom; set => _codCom = value; }
    public string UrlRicerca { get => _urlRicerca; set => _urlRicerca = value; }
}
