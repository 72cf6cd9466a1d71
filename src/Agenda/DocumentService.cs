using System.Text.Json;
using App.Resources;
using Texts = Resources2.Texts;

namespace Agenda;

/// <summary>
/// Apre un fascicolo nel portale con la sessione del browser. Se la pagina del fascicolo chiede di
/// accettare un'informativa, il testo va confermato (ChiediAccettazione) una volta per ogni sua
/// versione; l'accettazione è registrata da DisclaimerStore.
/// </summary>
public class AcceptanceGate(WebSessionManager browser)
{
    /// <summary>Mostra titolo e testo dell'informativa; vero se l'operatore la accetta.</summary>
    public static Func<string, string, bool>? ChiediAccettazione { get; set; }

    public WebSessionManager Browser => browser;

    /// <summary>Pagina degli allegati del fascicolo aperto, con il suo numero e anno.</summary>
    protected string UrlAllegati = "", Numero = "", Anno = "";

    // La pagina è letta con fetch dentro la sessione; pagina() è quella di ControversyClient.
    private const string ApriScript = "const d = await pagina(INDIRIZZO);\nconst f = [...d.forms].find(f => f.querySelector('input[type=checkbox]'));\nreturn { Titolo: d.title, Informativa: f && !d.querySelector('#allegato') ? txt(f) : '' };";

    private const string AccettaScript = "const d = await pagina(INDIRIZZO);\nconst f = [...d.forms].find(f => f.querySelector('input[type=checkbox]'));\nf.querySelectorAll('input[type=checkbox]').forEach(c => c.checked = true);\nawait pagina(abs(f.getAttribute('action') || INDIRIZZO), { method: 'POST', body: new URLSearchParams(new FormData(f)) });\nreturn true;";

    internal Task<JsonElement> EseguiAsync(string corpo, string url) =>
        browser.EvaluateScriptAsync("(async () => {\n" + ControversyClient.PageScript + "\nconst INDIRIZZO = " + JsonSerializer.Serialize(url) + ";\n" + corpo + "\n})()", 180);

    /// <summary>Cerca il fascicolo fra le controversie della sua corte e ne apre la pagina degli allegati.</summary>
    public async Task ApriFascicoloAsync(string regione, string codCom, string numero, string anno, Action<string> avanzamento, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var corte = JsonStorage.LoadRecords().FirstOrDefault(c => c.Regione == regione && c.CodCom == codCom)
            ?? throw new InvalidOperationException(Texts.mA() + codCom);
        avanzamento(corte.Nome);
        var controversia = (await new ControversyClient(browser).SearchCases(corte)).FirstOrDefault(c => c.Numero == numero && c.Anno == anno)
            ?? throw new InvalidOperationException(corte.Nome + Texts.BT() + numero + Texts.IL() + anno);
        token.ThrowIfCancellationRequested();
        var pagina = await EseguiAsync(ApriScript, controversia.UrlAllegati);
        string testo = pagina.GetProperty("Informativa").GetString() ?? "";
        avanzamento(pagina.GetProperty("Titolo").GetString() ?? "");
        if (testo != "")
        {
            if (!DisclaimerStore.IsAccepted(testo))
            {
                // Without the confirmation setting the notice is accepted as it is, and still recorded.
                if (AgendaSettings.Load().ConfermaInformativa && ChiediAccettazione?.Invoke(pagina.GetProperty("Titolo").GetString() ?? "", testo) != true)
                    throw new OperationCanceledException();
                DisclaimerStore.RecordAcceptance(testo, browser.CfIdentita);
            }
            await EseguiAsync(AccettaScript, controversia.UrlAllegati);
        }
        (UrlAllegati, Numero, Anno) = (controversia.UrlAllegati, numero, anno);
        browser.FascicoloApertoIl = DateTime.Now;
    }
}

/// <summary>
/// I documenti del fascicolo aperto con ApriFascicoloAsync(...): l'elenco dalla pagina degli allegati e lo
/// scaricamento di ciascuno nella cartella della pratica.
/// </summary>
public sealed class DocumentService(WebSessionManager browser) : AcceptanceGate(browser)
{
    // Le righe della tabella degli allegati: tipo, parte, data e il collegamento al file.
    private const string ElencoScript = "const d = await pagina(INDIRIZZO);\nreturn [...d.querySelectorAll('#allegato tbody tr')].filter(tr => tr.cells.length >= 3).map((tr, i) => {\n  const a = tr.querySelector('a[href]'), url = a ? abs(a.getAttribute('href')) : '';\n  return { Id: url || String(i), Tipo: txt(tr.cells[0]), Parte: txt(tr.cells[1]), Data: txt(tr.cells[2]), NomeFile: a ? txt(a) : '', Url: url };\n});";

    private const string ScaricaScript = "const r = await fetch(INDIRIZZO, { credentials: 'include' });\nif (!r.ok) throw new Error('HTTP ' + r.status);\nconst b = new Uint8Array(await r.arrayBuffer());\nlet s = '';\nfor (let i = 0; i < b.length; i += 32768) s += String.fromCharCode.apply(null, b.subarray(i, i + 32768));\nconst n = ((r.headers.get('content-disposition') || '').match(/filename\\*?=(?:UTF-8'')?\"?([^\";]+)/i) || [])[1] || '';\nreturn { Nome: decodeURIComponent(n), Dati: btoa(s) };";

    public event Action<DownloadProgress>? Avanzamento;

    public void ReportProgress(DownloadProgress avanzamento) => Avanzamento?.Invoke(avanzamento);

    /// <summary>Vero se il fascicolo aperto è questo e la sessione del portale è ancora viva.</summary>
    public async Task<bool> CheckCaseAccessAsync(string numero, string anno) =>
        UrlAllegati != "" && Numero == numero && Anno == anno && await new ControversyClient(Browser).IsLoggedIn();

    public async Task<List<Document>> GetDocumentsAsync()
    {
        return JsonSerializer.Deserialize<List<Document>>(await EseguiAsync(ElencoScript, UrlAllegati))!;
    }

    /// <summary>Scarica il documento con la sessione del browser e lo salva nella cartella col nome del modo scelto.</summary>
    public async Task<ConvertedDocument> DownloadAsync(Document documento, string cartella, string modoNome)
    {
        var file = await EseguiAsync(ScaricaScript, documento.Url);
        string nomePortale = file.GetProperty("Nome").GetString() is { Length: > 0 } nome ? nome : documento.NomeFile;
        return SalvaFile(Convert.FromBase64String(file.GetProperty("Dati").GetString() ?? ""), FileName(documento, nomePortale, modoNome), cartella);
    }

    /// <summary>
    /// Il nome del file: quello del portale nel modo predefinito; altrimenti data (anno-mese-giorno)
    /// e tipo, e nel terzo modo anche la parte, con l'estensione del file del portale.
    /// </summary>
    public static string FileName(Document documento, string nomePortale, string modoNome)
    {
        string nome = nomePortale;
        if (modoNome != Texts.FB())
        {
            string data = DateParser.ParseDay(documento.Data)?.ToString("yyyy-MM-dd") ?? documento.Data;
            nome = data + " " + documento.Tipo + (modoNome == Texts.FC() ? "" : " - " + documento.Parte) + Path.GetExtension(nomePortale);
        }
        foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
        return nome.Trim();
    }

    /// <summary>
    /// Salva i byte nella cartella col nome dato. Un file già presente con lo stesso contenuto è
    /// riusato; con un contenuto diverso il nuovo prende un numero: "nome (2).pdf".
    /// </summary>
    public static ConvertedDocument SalvaFile(byte[] dati, string nome, string cartella)
    {
        Directory.CreateDirectory(cartella);
        string percorso = Path.Combine(cartella, nome);
        for (int n = 2; File.Exists(percorso) && !File.ReadAllBytes(percorso).SequenceEqual(dati); n++)
            percorso = Path.Combine(cartella, Path.GetFileNameWithoutExtension(nome) + " (" + n + ")" + Path.GetExtension(nome));
        File.WriteAllBytes(percorso, dati);
        return new ConvertedDocument(percorso);
    }
}
