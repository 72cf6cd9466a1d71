/*
 * Reads controversy data from the Telecontenzioso web service by running JavaScript inside a
 * browser session held by a WebSessionManager, so every page request carries that browser's login.
 * Each public query builds a script from resource texts and JSON-encoded arguments, and FetchJson
 * evaluates it and deserializes the JSON reply. Callers first confirm the login with
 * WaitForSession or IsLoggedIn, then use SearchAll to get every CaseSummary, SearchCases to list
 * one search's controversies, and FetchDetail or FetchDetails to get full case files. The embedded
 * page helper fetches with credentials and decodes the body by the declared charset, falling back
 * to ISO-8859-1. It throws if the status is not OK or if the page title does not match
 * /Telecontenzioso/i.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace Agenda
{
    // Telecontenzioso SIGIT: consultazione delle controversie attraverso la sessione del browser.
    public sealed class ControversyClient
    {
        public const string TelecontUrl = "https://sigit.finanze.it/Sigit/index.do?pagina=telecont";

        /// <summary>
        /// Set once by the constructor; every request in this class runs through this browser
        /// session.
        /// </summary>
        private readonly WebSessionManager session;

        // Funzioni comuni: caricamento di una pagina con la sessione del browser.
        internal const string PageScript = "const BASE = 'https://sigit.finanze.it/Sigit/';\nconst abs = h => new URL(h, BASE).href;\nconst txt = e => e ? e.textContent.replace(/\\s+/g, ' ').trim() : '';\nasync function pagina(url, opt) {\n  const r = await fetch(url, Object.assign({ credentials: 'include' }, opt || {}));\n  const buf = await r.arrayBuffer();\n  const cs = ((r.headers.get('content-type') || '').match(/charset=([\\w-]+)/i) || [])[1] || 'iso-8859-1';\n  const d = new DOMParser().parseFromString(new TextDecoder(cs).decode(buf), 'text/html');\n  if (!r.ok || !/Telecontenzioso/i.test(d.title)) throw new Error('SESSIONE: risposta inattesa (' + r.status + ' \"' + d.title + '\")');\n  return d;\n}";

        // Le tre pagine della controversia vengono richieste insieme.
        private const string DetailScript = "async function leggi(r) {\n    const corpo = d => txt(d.querySelector('#contenitore') || d.body);\n    // le tre pagine della controversia vengono richieste insieme\n    const [dDet, dAll, dUd] = await Promise.all([pagina(r.UrlDettaglio), r.UrlAllegati ? pagina(r.UrlAllegati) : null, r.UrlUdienze ? pagina(r.UrlUdienze) : null]);\n    const det = corpo(dDet);\n    const campo = re => ((det.match(re) || [])[1] || '').trim();\n    const eventi = [], conta = {};\n    const aggiungi = (data, descr) => {\n      const k = data + '|' + descr; conta[k] = (conta[k] || 0) + 1;\n      eventi.push({ Data: data, Descrizione: descr + (conta[k] > 1 ? ' (' + conta[k] + ')' : '') });\n    };\n    if (dAll) {\n      for (const tr of dAll.querySelectorAll('#allegato tbody tr')) {\n        const c = tr.cells; if (c.length < 3) continue;\n        aggiungi(txt(c[2]), 'Deposito: ' + txt(c[0]) + ' - ' + txt(c[1]));\n      }\n    }\n    let ultima = '';\n    if (dUd) {\n      for (const tr of dUd.querySelectorAll('#udienza tbody tr')) {\n        const c = tr.cells; if (c.length < 5) continue;\n        const quando = txt(c[1]).replace(/^Data e ora\\s*/i, ''), giorno = (quando.match(/\\d{2}\\/\\d{2}\\/\\d{4}/) || [''])[0];\n        const esito = [txt(c[3]), txt(c[4])].filter(Boolean).join(' ');\n        aggiungi(giorno, 'Udienza ' + quando + ' - sez. ' + txt(c[0]) + ' - ' + txt(c[2]) + (esito ? ' - ' + esito : ''));\n        ultima = esito ? esito + ' (ud. ' + giorno + ')' : 'udienza ' + quando;\n      }\n    }\n    const sez = campo(/Assegnato alla sezione n\\.:\\s*(\\d+)/i);\n    const grezze = (dDet.querySelector('#contenitore') || dDet.body).textContent.split('\\n')\n      .map(s => s.replace(/\\s+/g, ' ').trim())\n      .filter(s => s && !/^(Dettaglio controversia|Consultazione della controversia|Ricerca controversie|Consultazione pubblica della controversia)$|^window\\./.test(s));\n    const dettaglio = [];\n    for (const s of grezze) {\n      const p = dettaglio[dettaglio.length - 1];\n      if (p !== undefined && /:$/.test(p) && !/:$/.test(s)) dettaglio[dettaglio.length - 1] = p + ' ' + s;\n      else dettaglio.push(s);\n    }\n    return {\n      Registro: campo(/\\b(RG[RAC])\\s*:/) || 'RG',\n      Depositato: campo(/Depositato il:\\s*(\\d{2}\\/\\d{2}\\/\\d{4})/i),\n      Sezione: sez,\n      Valore: campo(/Valore della controversia:\\s*([\\d.,]+)/i),\n      Stato: [sez ? 'sez. ' + sez : 'sezione non assegnata', ultima].filter(Boolean).join(' - '),\n      Dettaglio: dettaglio,\n      Eventi: eventi\n    };\n}";

        public ControversyClient(WebSessionManager browser)
        {
            session = browser;
        }

        // JSON-encode per interpolazione in stringa JS.
        private static string ToJson(object value) => JsonSerializer.Serialize(value);

        // L'utente ha fatto login nel riquadro: si attende la pagina e poi si riprova
        // finche' una richiesta via browser torna dati reali (15 tentativi).
        public async Task<bool> WaitForSession()
        {
            // The 60 and the 180 below are timeout arguments whose meaning belongs to
            // WebSessionManager.
            await session.WaitForNavigationAsync(Resources2.Texts.Ov(), 60);
            // Up to 15 probes about one second apart, so the wait is roughly 15 seconds plus the
            // evaluation time.
            for (int i = 0; i < 15; i++)
            {
                var risposta = await session.EvaluateScriptAsync(Resources2.Texts.nx(), 180);
                // A non-string reply reads as the default before the prefix test, so it counts as a
                // failed attempt instead of throwing.
                if (((risposta.ValueKind == JsonValueKind.String ? risposta.GetString() : null) ?? Resources2.Texts.E()).StartsWith(Resources2.Texts.OW())) return true;
                // This delay also follows the fifteenth failure before the method returns false.
                await Task.Delay(1000);
            }
            return false;  // login non completato: l'utente riprovera'
        }

        // Sessione viva.
        public async Task<bool> IsLoggedIn()
        {
            // Any failure during evaluation reports the session as not logged in rather than
            // throwing.
            try
            {
                var r = await session.EvaluateScriptAsync(Resources2.Texts.oB() + ToJson(Resources2.Texts.Ov()) + Resources2.Texts.ob(), 180);
                // Only a JSON true counts; a string "true" or null gives false.
                return r.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        // Tutti i procedimenti, foglio per foglio.
        public async Task<List<CaseSummary>> SearchAll(IProgress<string> avanzamento = null, CancellationToken cancellationToken = default)
        {
            // Each sheet arrives as a string dictionary, and the whole dictionary is sent back
            // into the per-sheet script.
            var fogli = await FetchJson<List<Dictionary<string, string>>>(Resources2.Texts.Oy());
            var tutti = new List<CaseSummary>();
            foreach (var f in fogli)
            {
                // Cancellation is checked before each sheet, so sheets already fetched are lost
                // when it throws.
                cancellationToken.ThrowIfCancellationRequested();
                // The indexer throws KeyNotFoundException if a sheet lacks this key.
                avanzamento?.Report(Resources2.Texts.OZ() + f[Resources2.Texts.Oz()]);
                tutti.AddRange(await FetchJson<List<CaseSummary>>(Resources2.Texts.oA() + ToJson(f) + Resources2.Texts.oa()));
                // The pause also runs after the last sheet, and cancelling during it throws
                // TaskCanceledException.
                await Task.Delay(300, cancellationToken);  // pausa fra fogli
            }
            return tutti;
        }

        // Controversie di una ricerca.
        public Task<List<ControversySummary>> SearchCases(CaseSummary corte)
        {
            // Only UrlRicerca is sent, wrapped in an object so the script receives {"UrlRicerca":
            // "..."}.
            return FetchJson<List<ControversySummary>>(Resources2.Texts.GF() + ToJson(new { UrlRicerca = corte.UrlRicerca }) + Resources2.Texts.Gf());
        }

        // Lo schermo della controversia: campi anagrafici + eventi
        // con le date di udienza/deposito di un colpo solo.
        public async Task<CaseFile> FetchDetail(CaseSummary corte, ControversySummary controversia)
        {
            // The single controversy goes through the batch path, and the one result comes back at
            // index 0.
            var lista = await FetchDetails(corte, new[] { controversia });
            return lista[0];
        }

        // Dettagli per piu' controversie insieme.
        public async Task<List<CaseFile>> FetchDetails(CaseSummary corte, IReadOnlyList<ControversySummary> controversie)
        {
            // Only the three URLs per controversy are sent. The script's reply must contain one
            // entry per input, in the same order.
            var dettagli = await FetchJson<List<ScrapedDetail>>(Resources2.Texts.Ox() + ToJson(controversie.Select(c => new { c.UrlDettaglio, c.UrlAllegati, c.UrlUdienze })) + Resources2.Texts.OY());
            return controversie.Select((c, indice) =>
            {
                // The results are matched by position. If the reply is shorter than the input,
                // this indexing throws ArgumentOutOfRangeException.
                var dettaglio = dettagli[indice];
                // The list fields come from the controversy summary, and the fields read from the
                // page come from the scraped detail.
                return new CaseFile
                {
                    Corte = corte.Nome,
                    Registro = dettaglio.Registro,
                    Numero = c.Numero,
                    Anno = c.Anno,
                    Tipo = c.Tipo,
                    Parti = c.Proponente + Resources2.Texts.Iq() + c.Resistente,
                    Proponente = c.Proponente,
                    Resistente = c.Resistente,
                    Depositato = dettaglio.Depositato,
                    Sezione = dettaglio.Sezione,
                    Valore = dettaglio.Valore,
                    Stato = dettaglio.Stato,
                    Dettaglio = dettaglio.Dettaglio,
                    Eventi = dettaglio.Eventi
                };
            }).ToList();
        }

        // Esegue lo script nella pagina e legge il risultato JSON.
        private async Task<T> FetchJson<T>(string script)
        {
            // The script is placed between two fixed resource texts before it is evaluated.
            var risposta = await session.EvaluateScriptAsync(Resources2.Texts.Ow() + script + Resources2.Texts.OX(), 180);
            // Case-insensitive matching lets keys such as "registro" fill the property Registro.
            return JsonSerializer.Deserialize<T>(risposta, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// Receives one object from the detail script. The initializers apply only when a key is
        /// missing; an explicit JSON null still yields null.
        /// </summary>
        private sealed class ScrapedDetail
        {
            /// <summary>
            /// The script reads RGR, RGA or RGC before a colon and sends 'RG' when none is found.
            /// </summary>
            public string Registro { get; set; } = Resources2.Texts.E();
            public string Depositato { get; set; } = Resources2.Texts.E();
            public string Sezione { get; set; } = Resources2.Texts.E();
            public string Valore { get; set; } = Resources2.Texts.E();
            /// <summary>
            /// The script builds this as "sez. 3" or "sezione non assegnata", joined with " - " to
            /// the outcome of the last hearing row read.
            /// </summary>
            public string Stato { get; set; } = Resources2.Texts.E();
            /// <summary>
            /// Each detail-page line that ends with ':' absorbs the next line when that line does
            /// not end with ':', so "Valore:" followed by "1.000,00" becomes "Valore: 1.000,00".
            /// </summary>
            public List<string> Dettaglio { get; set; } = new List<string>();
            /// <summary>
            /// Filings come first and hearings second. A repeated date and description pair gets "
            /// (2)", " (3)" and so on added to its description.
            /// </summary>
            public List<CaseEvent> Eventi { get; set; } = new List<CaseEvent>();
        }
    }
}
