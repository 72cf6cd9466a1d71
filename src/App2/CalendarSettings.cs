/*
 * Stores calendar-sync preferences and a record of when the user accepted a disclosure text, both
 * as JSON through LocalStore. CalendarSettings.Load reads its stored instance, with a new default
 * instance as the fallback, and resets one specific Calendario value; Save writes it back under
 * the same key. DisclosureLog reduces a text to a normalized SHA-256 fingerprint. IsDisclosed
 * compares the current text's fingerprint with the stored one. RecordDisclosure replaces the
 * stored record and also appends a line to a log file in LocalStore.Cartella.
 */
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
        /// <summary>
        /// Default event length in minutes; the setter accepts any int, including zero or negative
        /// values.
        /// </summary>
        private int _durataMinuti = 60;
        private bool _eventoConOrario;
        private bool _terminiDeposito = true;
        private bool _terminiSospensiva;
        private bool _sincronizzaPassate;
        /// <summary>
        /// The setter keeps whatever reference it is given, including null, so callers share the
        /// dictionary with this object.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _sigleCorti = new System.Collections.Generic.Dictionary<string, string>();
        private string _promemoria = Resources.Labels.j();
        private string _colore = Resources.Labels.j();
        /// <summary>
        /// The short template is the same as the full one but without the {rg} segment; the
        /// placeholders are filled in elsewhere.
        /// </summary>
        public const string TitleTemplate = "{ora} - {corte}, SEZ. {sez}, {rg}, {ricorrente} C/ {resistente} - {tipo}";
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

        /// <summary>
        /// The new CalendarSettings is passed as LoadJson's fallback, so callers get default values
        /// when nothing usable is stored.
        /// </summary>
        public static CalendarSettings Load() {
            CalendarSettings impostazioni = LocalStore.LoadJson(Resources.Labels.NT(), new CalendarSettings());
            // A stored Calendario equal to the Nt label never survives Load and becomes the j
            // label instead; Save does not apply this mapping.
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
        /// Two regex replacements run in order (NU matches become j, then Jh matches become x),
        /// followed by Trim and invariant upper-casing. Texts that differ only in what those
        /// patterns match, in surrounding whitespace or in letter case therefore get the same
        /// 64-character uppercase hex hash. A null text throws inside Regex.Replace.
        /// </summary>
        public static string Fingerprint(string testo) {
            string normalizzato = Regex.Replace(
                Regex.Replace(testo, Resources.Labels.NU(), Resources.Labels.j()), Resources.Labels.Jh(), Resources.Labels.x()
            ).Trim().ToUpperInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizzato)));
        }

        /// <summary>
        /// The fallback is null, so every caller has to handle a missing record, as IsDisclosed
        /// does.
        /// </summary>
        public static DisclosureRecord LoadDisclosure() => LocalStore.LoadJson<DisclosureRecord>(Resources.Labels.Nu(), null);

        // Conferma presa: vale finché l'informativa sotto non cambia davvero
        public static bool IsDisclosed(string testo) {
            DisclosureRecord registrazione = LoadDisclosure();
            // This is an ordinal string comparison. Both sides come from Fingerprint, so their hex
            // casing matches.
            return registrazione != null && registrazione.Impronta == Fingerprint(testo);
        }

        /// <summary>
        /// Each call replaces the whole stored record, so only the latest acceptance is kept. The
        /// append-only log file keeps the history.
        /// </summary>
        public static void RecordDisclosure(string testo, string codiceFiscale) {
            DisclosureRecord registrazione = new DisclosureRecord {
                Impronta = Fingerprint(testo),
                AccettataIl = System.DateTime.Now.ToString(Resources.Labels.gI()),
                CodiceFiscale = codiceFiscale,
                Testo = testo
            };
            // Saved before the log append, so the acceptance counts for IsDisclosed even if the
            // append below throws.
            LocalStore.SaveJson(Resources.Labels.Nu(), registrazione);
            try {
                // Each line holds a timestamp, the tax code (or the NW label when it equals j),
                // the fingerprint and the full text, joined by label separators. AppendAllText
                // creates the file on the first call.
                File.AppendAllText(
                    Path.Combine(LocalStore.Cartella, Resources.Labels.NV()),
                    $"{System.DateTime.Now.ToString(Resources.Labels.hr())}{Resources.Labels.Nv()}{(codiceFiscale == Resources.Labels.j() ? Resources.Labels.NW() : codiceFiscale)}{Resources.Labels.Nw()}{registrazione.Impronta}{Resources.Labels.ao()}{testo}{Resources.Labels.FE()}"
                );
            } catch {
                /* prova non scritta: la conferma resta valida ugualmente */
            }
        }
    }

}
