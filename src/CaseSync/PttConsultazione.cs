namespace CaseSync {
    using App2;

    public sealed class CaseListStorage : App2.IDataSource {
        public bool Demo => false;

        public System.Collections.Generic.List<CaseFile> LoadCases() =>
            LocalStore.LoadJson(Resources.Labels.UG(), new System.Collections.Generic.List<CaseFile>());

        public void SaveCases(System.Collections.Generic.List<CaseFile> fascicoli) {
            // Prima di riscrivere l'elenco, copia il file corrente in quello di
            // riserva; una copia di riserva già esistente viene sovrascritta.
            string percorso = System.IO.Path.Combine(LocalStore.Cartella, Resources.Labels.UG());
            // On the first save there is no file to copy, so no backup exists yet. The backup
            // holds the list as it was before this call.
            if (System.IO.File.Exists(percorso)) {
                System.IO.File.Copy(percorso, System.IO.Path.Combine(LocalStore.Cartella, Resources.Labels.Ug()), true);
            }
            LocalStore.SaveJson(Resources.Labels.UG(), fascicoli);
        }
    }
}

namespace App2 {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.RegularExpressions;

    public sealed class CalendarSettings {
        private string _cartellaPratiche = Resources.Labels.j();
        private string _sottocartella = Resources.Labels.j();
        private string _modoNome = Resources.Labels.Hn();
        private bool _usaAgendaLegale;
        private bool _confermaInformativa = true;
        private string _luogoAtti = Resources.Labels.j();
        private string _calendario = Resources.Labels.j();
        private bool _calendarioScelto;
        private bool _sincronizzaAutomatico = true;
        private string _titoloEvento = Resources.Labels.HB();
        private int _durataMinuti = 60;
        private bool _eventoConOrario;
        private bool _terminiDeposito = true;
        private bool _terminiSospensiva;
        private bool _sincronizzaPassate;
        private System.Collections.Generic.Dictionary<string, string> _sigleCorti = new System.Collections.Generic.Dictionary<string, string>();
        private string _promemoria = Resources.Labels.j();
        private string _colore = Resources.Labels.j();
        public const string TitleTemplate = "{ora} - {corte}, SEZ. {sez}, {rg}, {ricorrente} C/ {resistente} - {tipo}";
        /// <summary>
        /// Same as TitleTemplate without {rg}.
        /// </summary>
        public const string TitleTemplateShort = "{ora} - {corte}, SEZ. {sez}, {ricorrente} C/ {resistente} - {tipo}";
        public string CartellaPratiche { get => _cartellaPratiche; set => _cartellaPratiche = value; }
        public string Sottocartella { get => _sottocartella; set => _sottocartella = value; }
        public string ModoNome { get => _modoNome; set => _modoNome = value; }
        public bool UsaAgendaLegale { get => _usaAgendaLegale; set => _usaAgendaLegale = value; }
        public bool ConfermaInformativa { get => _confermaInformativa; set => _confermaInformativa = value; }
        public string LuogoAtti { get => _luogoAtti; set => _luogoAtti = value; }
        public string Calendario { get => _calendario; set => _calendario = value; }
        public bool CalendarioScelto { get => _calendarioScelto; set => _calendarioScelto = value; }
        public bool SincronizzaAutomatico { get => _sincronizzaAutomatico; set => _sincronizzaAutomatico = value; }
        public string TitoloEvento { get => _titoloEvento; set => _titoloEvento = value; }
        public int DurataMinuti { get => _durataMinuti; set => _durataMinuti = value; }
        public bool EventoConOrario { get => _eventoConOrario; set => _eventoConOrario = value; }
        public bool TerminiDeposito { get => _terminiDeposito; set => _terminiDeposito = value; }
        public bool TerminiSospensiva { get => _terminiSospensiva; set => _terminiSospensiva = value; }
        public bool SincronizzaPassate { get => _sincronizzaPassate; set => _sincronizzaPassate = value; }
        public System.Collections.Generic.Dictionary<string, string> SigleCorti { get => _sigleCorti; set => _sigleCorti = value; }
        public string Promemoria { get => _promemoria; set => _promemoria = value; }
        public string Colore { get => _colore; set => _colore = value; }

        public static CalendarSettings Load() {
            CalendarSettings impostazioni = LocalStore.LoadJson(Resources.Labels.NT(), new CalendarSettings());
            // A stored Calendario equal to Labels.Nt() is not kept. It is reset to the value a new
            // instance starts with.
            if (impostazioni.Calendario == Resources.Labels.Nt()) {
                impostazioni.Calendario = Resources.Labels.j();
            }
            return impostazioni;
        }

        public void Save() => LocalStore.SaveJson(Resources.Labels.NT(), this);
    }

    public static class DisclosureLog {
        public sealed class DisclosureRecord {
            private string _impronta = Resources.Labels.j();
            private string _accettataIl = Resources.Labels.j();
            private string _codiceFiscale = Resources.Labels.j();
            private string _testo = Resources.Labels.j();
            public string Impronta { get => _impronta; set => _impronta = value; }
            public string AccettataIl { get => _accettataIl; set => _accettataIl = value; }
            public string CodiceFiscale { get => _codiceFiscale; set => _codiceFiscale = value; }
            public string Testo { get => _testo; set => _testo = value; }
        }

        /// <summary>
        /// Texts that differ only where the two replacements, Trim and upper-casing erase the
        /// difference get the same hash, so such edits keep an earlier acceptance valid. The result
        /// is 64 uppercase hex characters.
        /// </summary>
        public static string Fingerprint(string testo) {
            string normalizzato = Regex.Replace(
                Regex.Replace(testo, Resources.Labels.NU(), Resources.Labels.j()), Resources.Labels.Jh(), Resources.Labels.x()
            ).Trim().ToUpperInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizzato)));
        }

        /// <summary>
        /// The fallback value is null, so callers must check for it, as IsDisclosed does.
        /// </summary>
        public static DisclosureRecord LoadDisclosure() => LocalStore.LoadJson<DisclosureRecord>(Resources.Labels.Nu(), null);

        // Conferma presa: vale finché l'informativa sotto non cambia davvero
        public static bool IsDisclosed(string testo) {
            DisclosureRecord registrazione = LoadDisclosure();
            // A missing record counts as not accepted. The stored fingerprint must match exactly,
            // including case.
            return registrazione != null && registrazione.Impronta == Fingerprint(testo);
        }

        public static void RecordDisclosure(string testo, string codiceFiscale) {
            DisclosureRecord registrazione = new DisclosureRecord {
                Impronta = Fingerprint(testo),
                AccettataIl = System.DateTime.Now.ToString(Resources.Labels.gI()),
                CodiceFiscale = codiceFiscale,
                Testo = testo
            };
            // The record is saved before the log is appended, and each call replaces the record
            // while the log file only grows. IsDisclosed reads the record, not the log.
            LocalStore.SaveJson(Resources.Labels.Nu(), registrazione);
            try {
                // The log writes Labels.NW() in place of a codiceFiscale equal to Labels.j(). The
                // record keeps the value as it was passed.
                File.AppendAllText(
                    Path.Combine(LocalStore.Cartella, Resources.Labels.NV()),
                    $"{System.DateTime.Now.ToString(Resources.Labels.hr())}{Resources.Labels.Nv()}{(codiceFiscale == Resources.Labels.j() ? Resources.Labels.NW() : codiceFiscale)}{Resources.Labels.Nw()}{registrazione.Impronta}{Resources.Labels.ao()}{testo}{Resources.Labels.FE()}"
                );
            } catch {
                /* prova non scritta: la conferma resta valida ugualmente */
            }
        }
    }

    public sealed class HearingEntry {
        private string _data = Resources.Labels.j();
        private string _descrizione = Resources.Labels.j();
        private string _primaVista;
        public string Data { get => _data; set => _data = value; }
        public string Descrizione { get => _descrizione; set => _descrizione = value; }
        public string PrimaVista { get => _primaVista; set => _primaVista = value; }

        /// <summary>
        /// Recomputed from Data on each read and not serialized. It is null when DateParser.A
        /// returns no value.
        /// </summary>
        [JsonIgnore]
        public System.Nullable<System.DateTime> Giorno => DateParser.A(Data);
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
        private System.Collections.Generic.List<HearingEntry> _eventi = new System.Collections.Generic.List<HearingEntry>();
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
        public System.Collections.Generic.List<HearingEntry> Eventi { get => _eventi; set => _eventi = value; }
        public string UltimaNovita { get => _ultimaNovita; set => _ultimaNovita = value; }
        public string Aggiornato { get => _aggiornato; set => _aggiornato = value; }

        /// <summary>
        /// Chiave includes Corte and RegisterNumber doesn't, so one register number at two courts
        /// gives two keys but a single RegisterNumber.
        /// </summary>
        [JsonIgnore] public string Chiave => $"{Corte}{Resources.Labels.hX()}{Registro}{Resources.Labels.hX()}{Numero}{Resources.Labels.kD()}{Anno}";
        [JsonIgnore] public string RegisterNumber => $"{Registro}{Resources.Labels.x()}{Numero}{Resources.Labels.kD()}{Anno}";
        [JsonIgnore] public string CorteBreve => DateParser.a(Corte);

        /// <summary>
        /// Group numbers 1 to 5 follow the pattern from Labels.NZ(), so reordering its groups would
        /// shift the date, time, section and text. Events that don't match, or whose date doesn't
        /// parse, are skipped without error. Results are produced lazily, so Eventi must not change
        /// while they are enumerated.
        /// </summary>
        public IEnumerable<ScheduledHearing> ScheduledHearings() {
            foreach (HearingEntry evento in Eventi) {
                Match corrispondenza = ScheduledHearing.HearingPattern.Match(evento.Descrizione);
                if (!corrispondenza.Success) {
                    continue;
                }
                System.Nullable<System.DateTime> giorno = DateParser.A(corrispondenza.Groups[1].Value);
                if (!giorno.HasValue) {
                    continue;
                }
                System.DateTime momento = giorno.Value;
                // Without a time group the hearing keeps only the parsed day, and AtTime is false.
                bool conOra = corrispondenza.Groups[2].Success;
                if (conOra) {
                    // Hours and minutes are added to the parsed day, so groups "9" and "30" move
                    // it forward by 9 h 30 min.
                    momento = momento.AddHours(int.Parse(corrispondenza.Groups[2].Value)).AddMinutes(int.Parse(corrispondenza.Groups[3].Value));
                }
                // Splitting into at most two parts keeps any later separator inside Esito. With no
                // separator, parti has one element and Esito takes Labels.j().
                string[] parti = corrispondenza.Groups[5].Value.Split(Resources.Labels.Br(), 2);
                yield return new ScheduledHearing(
                    momento, conOra, corrispondenza.Groups[4].Value, parti[0], parti.Length > 1 ? parti[1] : Resources.Labels.j(), this
                );
            }
        }
    }

    public sealed record ScheduledHearing(System.DateTime Data, bool AtTime, string Sezione, string Discussione, string Esito, CaseFile Fascicolo) {
        /// <summary>
        /// Built once and shared by every call. A Regex instance can be used for matching from
        /// several threads.
        /// </summary>
        public static readonly Regex HearingPattern = new Regex(Resources.Labels.NZ(), RegexOptions.Compiled);
    }

    public sealed class CourtInfo {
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
        public string MunicipalityCode { get => _codCom; set => _codCom = value; }
        public string UrlRicerca { get => _urlRicerca; set => _urlRicerca = value; }
    }
}
