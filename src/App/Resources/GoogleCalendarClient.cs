using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Texts = Resources2.Texts;

namespace App.Resources;

/// <summary>
/// Integrazione con Google Calendar: collegamento OAuth (PKCE su un listener locale),
/// elenco dei calendari e invio degli eventi.
/// </summary>
public sealed class GoogleCalendarClient
{
    /// <summary>Gli scope richiesti: eventi e lettura dell'elenco dei calendari.</summary>
    private const string scopo = "https://www.googleapis.com/auth/calendar.events " +
                                 "https://www.googleapis.com/auth/calendar.calendarlist.readonly";

    /// <summary>L'access token in memoria.</summary>
    private string? tokenAccesso;

    /// <summary>Scadenza dell'access token in memoria.</summary>
    private DateTime tokenScadenza;

    /// <summary>Il client HTTP condiviso dalle chiamate OAuth e alle API di Google.</summary>
    private static readonly HttpClient client = new();

    #region DPAPI

    /// <summary>
    /// Struttura nativa di crypt32 &#8212; <c>CRYPT_INTEGER_BLOB</c>: serve a passare dei
    /// byte non gestiti alle funzioni <c>CryptProtectData</c> e <c>CryptUnprotectData</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr DataPointer;
    }

    // crypt32: cifra la memoria del collegamento con l'account dell'utente corrente.
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string? szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>La sottocartella dei dati dove stanno credenziali e token.</summary>
    public static string Cartella => Path.Combine(JsonStorage.Cartella, "openclaw");

    #endregion

    /// <summary>Il file delle credenziali OAuth importate.</summary>
    private static string FileClient => Path.Combine(Cartella, Texts.Hw());

    /// <summary>Il file del refresh token cifrato.</summary>
    private static string FileToken => Path.Combine(Cartella, Texts.HX());

    /// <summary>Le credenziali dell'app sono incorporate nel programma.</summary>
    // In questi sorgenti ci sono solo i segnaposto (vedi CaricaCredenziali): si usano quelle importate.
    public static bool AppIncorporata => false;

    /// <summary>Vero se le credenziali sono incorporate o sono state importate.</summary>
    public static bool CredenzialiPresenti => AppIncorporata || File.Exists(FileClient);

    /// <summary>Se esiste la memoria del collegamento (token cifrato) già usato in passato.</summary>
    public static bool Collegato => File.Exists(FileToken);

    /// <summary>Scadenza del token, oppure <c>null</c> se non è mai stato collegato.</summary>
    public static DateTime? Scadenza => File.Exists(FileToken)
                                      ? File.GetLastWriteTime(FileToken).AddDays(7)
                                      : null;

    /// <summary>
    /// Legge <c>client_id</c> da <paramref name="file"/> (il JSON che Google fornisce quando
    /// crei un ID OAuth) e copia il file nella cartella dati.
    /// </summary>
    public static void ImportClientSecret(string file)
    {
        var nodo = JsonNode.Parse(File.ReadAllText(file));
        // The file must have a client_id under "installed" or "web". Nothing is copied otherwise.
        var dati = nodo?["installed"]?["client_id"] ?? nodo?["web"]?["client_id"];
        if (dati is null)
            throw new InvalidOperationException("il file non ha installed.client_id: scaricalo da Google Cloud Console");

        Directory.CreateDirectory(Cartella);
        File.Copy(file, FileClient, overwrite: true);
    }

    /// <summary>Id e secret del client OAuth: quelli incorporati oppure quelli importati.</summary>
    private static (string id, string secret) CaricaCredenziali()
    {
        if (AppIncorporata)
            return ("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET");

        if (!File.Exists(FileClient))
            throw new InvalidOperationException("credenziali del collegamento non trovate");

        var dati = JsonNode.Parse(File.ReadAllText(FileClient))!;
        var sez = dati["installed"] ?? dati["web"] ?? dati;
        return ((string)sez["client_id"]!, (string)sez["client_secret"]!);
    }

    /// <summary>
    /// Cifra (<paramref name="sigillo"/> vero) o decifra <paramref name="dato"/> con il DPAPI
    /// dell'utente corrente.
    /// </summary>
    private static byte[] Conserva(byte[] dato, bool sigillo)
    {
        var pin = GCHandle.Alloc(dato, GCHandleType.Pinned);
        try
        {
            // The array is pinned so its address stays fixed while crypt32 reads it. Flag 0x01 is
            // CRYPTPROTECT_UI_FORBIDDEN, so no prompt is shown.
            var dentro = new DataBlob { Size = dato.Length, DataPointer = pin.AddrOfPinnedObject() };
            var fuori = new DataBlob();
            bool ok = sigillo
                ? CryptProtectData(ref dentro, Texts.eO(), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref fuori)
                : CryptUnprotectData(ref dentro, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref fuori);
            // Decryption fails for a different Windows user or machine, because the data is tied
            // to the user profile.
            if (!ok)
                throw new InvalidOperationException("chiave del profilo non disponibile per la memoria del collegamento");
            var risultato = new byte[fuori.Size];
            Marshal.Copy(fuori.DataPointer, risultato, 0, fuori.Size);
            // The output buffer is allocated by crypt32 and must be released with LocalFree once
            // it has been copied.
            LocalFree(fuori.DataPointer);
            return risultato;
        }
        finally { pin.Free(); }
    }

    /// <summary>True se cifrando e poi decifrando il testo si riottiene lo stesso testo.</summary>
    public static bool IsProtectionRoundTrip(string testo) =>
        Encoding.UTF8.GetString(Conserva(Conserva(Encoding.UTF8.GetBytes(testo), true), false)) == testo;

    /// <summary>Salva e rilegge il refresh token, cifrato con il DPAPI dell'utente.</summary>
    private static void SalvaToken(string json)
    {
        Directory.CreateDirectory(Cartella);
        File.WriteAllBytes(FileToken, Conserva(Encoding.UTF8.GetBytes(json), true));
    }

    private static string? CaricaToken()
    {
        if (!File.Exists(FileToken))
            return null;
        return Encoding.UTF8.GetString(Conserva(File.ReadAllBytes(FileToken), false));
    }

    /// <summary>Versione URL-safe dell'array di byte, come RFC 7636 per il verificatore PKCE.</summary>
    private static string ConvertiUrlSafe(byte[] array) =>
        Convert.ToBase64String(array).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Access token valido: prima quello in memoria, altrimenti lo rinnova col refresh token salvato.
    /// </summary>
    private async Task<string> TokenAsync()
    {
        // The cached access token is reused until its expiry. Only after that is the refresh token
        // decrypted and exchanged.
        if (tokenAccesso is not null && DateTime.Now < tokenScadenza)
            return tokenAccesso;

        var grant = CaricaToken() ?? throw new InvalidOperationException("nessun token memorizzato");
        var credenziali = CaricaCredenziali();
        var risp = await ChiediToken(new Dictionary<string, string>
        {
            ["refresh_token"] = grant,
            ["client_id"] = credenziali.id,
            ["client_secret"] = credenziali.secret,
            ["grant_type"] = "refresh_token",
        });
        tokenAccesso = (string)risp["access_token"]!;
        // The token expires 60 seconds early, so one that is about to lapse is not sent. For
        // example, expires_in 3600 keeps it for 3540 seconds.
        tokenScadenza = DateTime.Now.AddSeconds((int)risp["expires_in"]! - 60);
        return tokenAccesso;
    }

    /// <summary>
    /// Apre il browser sul consenso di Google, riceve il codice su un listener locale
    /// e salva il refresh token ottenuto.
    /// </summary>
    public async Task AuthorizeAsync(CancellationToken ct)
    {
        var credenziali = CaricaCredenziali();
        // Port 0 lets the system choose a free loopback port. That port then becomes part of the
        // redirect_uri, which must match exactly at the code exchange.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string redirect, verifier, redirectCode;
        try
        {
            var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
            redirect = $"http://127.0.0.1:{porta}/";

            // 48 random bytes become 64 base64url characters, inside the 43 to 128 range that PKCE
            // allows for a verifier.
            verifier = ConvertiUrlSafe(RandomNumberGenerator.GetBytes(48));
            var challenge = ConvertiUrlSafe(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // The random state is checked against the callback, so a request on the port that was
            // not started by this sign-in is rejected.
            var state = Guid.NewGuid().ToString("N");

            {
                var url = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code"
                        + "&client_id=" + Uri.EscapeDataString(credenziali.id)
                        + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                        + $"&scope={Uri.EscapeDataString(scopo)}"
                        + "&code_challenge_method=S256&code_challenge=" + challenge
                        + "&access_type=offline&prompt=consent&state=" + state;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }

            using var stopCallback = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Sign-in is abandoned after 5 minutes or on the caller's cancellation. The wait then
            // throws, and the finally block still stops the listener.
            stopCallback.CancelAfter(TimeSpan.FromMinutes(5));
            using var cl = await listener.AcceptTcpClientAsync(stopCallback.Token);
            var s = cl.GetStream();
            // Only the HTTP request line is read, because the code and state are in its query
            // string. The same limit and cancellation close a connection that sends nothing.
            string riga;
            using (stopCallback.Token.Register(cl.Close))
                riga = await new StreamReader(s).ReadLineAsync() ?? "";
            var m = Regex.Match(riga,
                @"^GET\s+/\?.*?\bcode=([^&\s]+)");
            // The state may come first or after other parameters.
            bool ok = m.Success &&
                      Regex.IsMatch(riga, @"[?&]state=" + state);
            redirectCode = ok ? Uri.UnescapeDataString(m.Groups[1].Value) : "";
            var risposta = ok ? "Collegato a Google, puoi chiudere questa pagina."
                              : "Collegamento non riuscito, riprova dal Brivabex.";
            var html = Encoding.UTF8.GetBytes(
                $"<html><body style='font-family:sans-serif;margin:3em'><h2>{risposta}</h2></body></html>");
            var header = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type:text/html;charset=utf-8\r\nContent-Length:{html.Length}\r\nConnection:close\r\n\r\n");
            s.Write(header);
            s.Write(html);
            s.Flush();
            // The browser gets a page before the exception, so the user sees the outcome in both
            // cases.
            if (!ok) throw new InvalidOperationException("il collegamento è stato annullato");
        }
        finally { listener.Stop(); }

        var json = await ChiediToken(new Dictionary<string, string>
        {
            ["code"] = redirectCode,
            ["client_id"] = credenziali.id,
            ["client_secret"] = credenziali.secret,
            ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = verifier,
        });

        // A refresh token is returned only because the request asked for access_type=offline and
        // prompt=consent. Without one, the link cannot be renewed later, so authorization fails.
        var grant = (string?)json["refresh_token"] ?? throw new InvalidOperationException("Google non ha restituito una chiave di collegamento");
        SalvaToken(grant);
        tokenAccesso = (string)json["access_token"]!;
        tokenScadenza = DateTime.Now.AddSeconds((int)json["expires_in"]! - 60);
    }

    /// <summary>Invia un modulo all'endpoint dei token di Google e restituisce la risposta JSON.</summary>
    private static async Task<JsonNode> ChiediToken(Dictionary<string, string> form)
    {
        var risp = await client.PostAsync("https://accounts.google.com/o/oauth2/token", new FormUrlEncodedContent(form));
        var testo = await risp.Content.ReadAsStringAsync();
        if (!risp.IsSuccessStatusCode)
        {
            // An error body that mentions client_secret is reported as an inactive link instead of
            // passing the raw text through.
            if (testo.Contains("client_secret"))
                throw new InvalidOperationException("collegamento non attivo");

            throw new InvalidOperationException("Errore di collegamento: " + testo);
        }
        return JsonNode.Parse(testo)!;
    }

    /// <summary>Chiamata autenticata alle API di Google Calendar; 404 e 410 non sono errori.</summary>
    private async Task<(HttpStatusCode, JsonNode?)> ApiAsync(HttpMethod metodo, string percorso, JsonNode? corpo = null)
    {
        var request = new HttpRequestMessage(metodo, Texts.PB() + percorso);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());

        if (corpo is not null)
            request.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");

        var risposta = await client.SendAsync(request);
        var testo = await risposta.Content.ReadAsStringAsync();

        // 404 and 410 are returned to the caller rather than thrown. A delete of an event that is
        // already gone therefore counts as removed.
        if (!risposta.IsSuccessStatusCode && risposta.StatusCode != HttpStatusCode.NotFound && risposta.StatusCode != HttpStatusCode.Gone)
            throw new InvalidOperationException($"Google non ha risposto {(int)risposta.StatusCode}: {testo}");

        // An empty body, as from a successful DELETE, yields null.
        return (risposta.StatusCode, string.IsNullOrWhiteSpace(testo) ? null : JsonNode.Parse(testo));
    }

    /// <summary>Restituisce la lista dei calendari per le voci del dropdown nella UI.</summary>
    public async Task<List<(string Nome, bool Primario)>> GetCalendarsAsync()
    {
        var risp = await ApiAsync(HttpMethod.Get, "/users/me/calendarList?minAccessRole=writer&maxResults=250", null);
        // Entries with no summary are dropped. The primary calendar comes first, then the rest in
        // case-insensitive name order.
        return (risp.Item2?["items"]?.AsArray() ?? new JsonArray())
            .Select(x => ((string?)x?["summary"] ?? "", (bool?)x?["primary"] ?? false))
            .Where(x => x.Item1 != "")
            .OrderByDescending(x => x.Item2).ThenBy(x => x.Item1, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Id del calendario con il nome indicato; un nome vuoto o uguale a quello del
    /// calendario principale indica il calendario primario.
    /// </summary>
    private async Task<string> ResolveCalendarioAsync(string alias)
    {
        var risp = await ApiAsync(HttpMethod.Get, "/users/me/calendarList?minAccessRole=writer&maxResults=250", null);
        var all = risp.Item2?["items"]?.AsArray() ?? new JsonArray();
        // An empty alias, or one equal to that name ignoring case, selects the primary calendar.
        // Any other alias must equal a calendar summary exactly.
        bool principale = string.IsNullOrWhiteSpace(alias) || alias.Trim().Equals(Texts.Pd(), StringComparison.OrdinalIgnoreCase);
        var id = (string?)all
            .FirstOrDefault(x => principale ? ((bool?)x?["primary"] ?? false) : (string?)x?["summary"] == alias)?["id"];
        return id ?? throw new InvalidOperationException(
            $"calendario \"{alias}\""
            + " non trovato sul tuo regole. Disponibili: " + string.Join(", ", all.Select(x => (string?)x?["summary"])));
    }

    /// <summary>
    /// Invia (o aggiorna) tutti gli eventi del periodo, poi rimuove dal calendario quelli
    /// che non esistono più, da oggi in poi.
    /// </summary>
    public async Task<SyncResult> SyncEventsAsync(IEnumerable<CaseFile> fascicoli, AgendaSettings opzioni)
    {
        var idCalendario = await ResolveCalendarioAsync(opzioni.Calendario);
        var calId = Uri.EscapeDataString(idCalendario);

        // Registro degli eventi già inviati: id evento &#8594; data dell'evento.
        var registro = JsonStorage.Load(Texts.dH(), new Dictionary<string, string>());

        // Id già presenti sul calendario da oggi in poi; non servono se si sincronizzano anche le passate.
        var idPresenti = opzioni.SincronizzaPassate ? new() : await IdEventiPresentiAsync(calId);

        // Events before today are included only when sync of past events is on, or when the event
        // is already known from the registry or the calendar. Earlier events are still updated but
        // are never newly created. The fixed start date of 2000-01-01 is passed as the lower bound
        // of the expansion.
        var metti = BookingRules.ExpandEvents(fascicoli, new DateTime(2000, 1, 1), opzioni)
            .Where(p => opzioni.SincronizzaPassate || p.Inizio >= DateTime.Today
                        || registro.ContainsKey(p.Id) || idPresenti.Contains(p.Id))
            .ToList();

        // The duration is never below 5 minutes; a setting of 0 or -10 gives 5.
        int durata = Math.Max(5, opzioni.DurataMinuti);

        // The U+241E separator keeps adjacent option values from running together. A change to any
        // of these options produces a different signature and forces a full rewrite.
        string firma = $"{opzioni.TitoloEvento}\u241E{durata}\u241E{opzioni.Promemoria}\u241E{opzioni.Colore}\u241E{opzioni.Calendario}\u241E{opzioni.EventoConOrario}\u241E{opzioni.TerminiDeposito}\u241E{opzioni.TerminiSospensiva}";
        string fileFirma = Path.Combine(Cartella, "invio.sync");
        // When there is no saved signature or the options differ from it, every event already on
        // the calendar is rewritten with PUT. Otherwise an event is rewritten only if its title or
        // description differs or it was cancelled.
        bool modifica = !File.Exists(fileFirma) || File.ReadAllText(fileFirma).Trim() != firma;

        int creati = 0, aggiornati = 0, invariati = 0, rimossi = 0;
        var errori = new List<string>();

        foreach (var evento in metti)
        {
            var corpo = new JsonObject
            {
                ["summary"] = evento.Titolo,
                ["location"] = evento.Luogo,
                ["description"] = evento.Descrizione,
                ["status"] = Texts.PV(),
                [Texts.Pv()] = new JsonObject
                {
                    [Texts.PW()] = new JsonObject { [Texts.hQ()] = Texts.FK() }
                },
                ["reminders"] = BuildReminderSettings(BookingRules.ParseNumbers(opzioni.Promemoria, !evento.ConOra))
            };
            // colorId is sent only when the setting parses as an integer. Otherwise the calendar's
            // own colour is kept.
            if (int.TryParse(opzioni.Colore, out _))
                corpo["colorId"] = opzioni.Colore;

            if (evento.ConOra)
            {
                // Local time is written with no offset and the Europe/Rome zone is named, so the
                // calendar applies daylight saving itself.
                corpo["start"] = new JsonObject { ["dateTime"] = evento.Inizio.ToString("yyyy-MM-ddTHH:mm:ss"), ["timeZone"] = "Europe/Rome" };
                corpo["end"] = new JsonObject { ["dateTime"] = evento.Inizio.AddMinutes(durata).ToString("yyyy-MM-ddTHH:mm:ss"), ["timeZone"] = "Europe/Rome" };
            }
            else
            {
                corpo["start"] = new JsonObject { ["date"] = evento.Inizio.ToString("yyyy-MM-dd") };
                // All-day events use an exclusive end date, for example start 2024-03-10 and end
                // 2024-03-11.
                corpo["end"] = new JsonObject { ["date"] = evento.Inizio.AddDays(1).ToString("yyyy-MM-dd") };
            }

            try
            {
                var cerca = await ApiAsync(HttpMethod.Get, Texts.Pq() + calId + Texts.pB() + evento.Id, null);

                // The event is created with the local id set explicitly, so later GETs, PUTs and
                // DELETEs by that id reach the same event. An empty body is treated like a 404.
                if (cerca.Item1 == HttpStatusCode.NotFound || cerca.Item2 is null)
                {
                    corpo["id"] = evento.Id;
                    await ApiAsync(HttpMethod.Post, Texts.Pq() + calId + Texts.pb(), corpo);
                    creati++;
                }
                else if (modifica
                         || (string?)cerca.Item2["status"] == "cancelled"
                         || (string?)cerca.Item2["summary"] != evento.Titolo
                         || (string?)cerca.Item2["description"] != evento.Descrizione)
                {
                    // PUT also brings back an event whose status is "cancelled", because the body
                    // sets the status again.
                    await ApiAsync(HttpMethod.Put, Texts.Pq() + calId + Texts.pB() + evento.Id, corpo);
                    aggiornati++;
                }
                else
                {
                    invariati++;
                }

                // The registry is updated only after the request succeeds, so an event that failed
                // is not treated as sent.
                registro[evento.Id] = evento.Inizio.ToString(Texts.EW());
            }
            catch (Exception ex)
            {
                // A failure on one event does not stop the loop. It is collected and also prevents
                // the signature from being saved below.
                errori.Add($"{evento.Titolo}: {ex.Message}");
            }
        }

        // Rimozione degli eventi non più presenti nelle variazioni del periodo.
        var perRimuovere = registro.Keys.ToList();
        foreach (var idEvento in perRimuovere)
        {
            bool necessario = metti.Any(o => o.Id == idEvento);
            // Only dates from today onward are removed. Registry entries for past events stay and
            // are never deleted from the calendar. An entry leaves the registry only after a
            // successful delete, so a failed removal is retried on the next sync.
            if (necessario || DateTime.Parse(registro[idEvento]) < DateTime.Today)
                continue;

            try
            {
                await ApiAsync(HttpMethod.Delete, Texts.Pq() + calId + Texts.pB() + idEvento, null);
                rimossi++;
                registro.Remove(idEvento);
            }
            catch (Exception ex)
            {
                errori.Add($"rimozione {idEvento}: {ex.Message}");
            }
        }

        JsonStorage.Save(Texts.dH(), registro);

        // La firma delle opzioni si salva solo se tutto è andato a buon fine: a un nuovo invio
        // con le stesse opzioni gli eventi già uguali sul calendario non vengono riscritti.
        if (errori.Count == 0)
            File.WriteAllText(fileFirma, firma);

        return new SyncResult(creati, aggiornati, invariati, rimossi, errori);
    }

    /// <summary>Promemoria dell'evento: i minuti indicati, oppure quelli predefiniti del calendario.</summary>
    internal static JsonNode BuildReminderSettings(List<int>? minuti) =>
        minuti is not null
            ? new JsonObject
            {
                ["useDefault"] = false,
                ["overrides"] = new JsonArray(minuti
                    .Select(m => (JsonNode?)new JsonObject { ["method"] = "popup", ["minutes"] = m })
                    .ToArray())
            }
            : new JsonObject { ["useDefault"] = true };

    /// <summary>Id degli eventi non cancellati già presenti sul calendario da oggi in poi.</summary>
    private async Task<HashSet<string>> IdEventiPresentiAsync(string calId)
    {
        var elenco = new HashSet<string>();
        string? prossima = null;
        // Local midnight today is converted to UTC so the lower bound matches the local day.
        var oggi = DateTime.Today.ToUniversalTime();
        var da = Uri.EscapeDataString(oggi.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

        // At most 40 pages are read; if more remain, later ids are not collected.
        for (int pagina = 0; pagina < 40; pagina++)
        {
            var risp = await ApiAsync(HttpMethod.Get,
                $"{Texts.Pq()}{calId}{Texts.PR()}{da}{Texts.Pr()}" + (prossima is null ? "" : Texts.PS() + Uri.EscapeDataString(prossima)), null);

            foreach (var x in risp.Item2?["items"]?.AsArray() ?? new JsonArray())
            {
                var xid = (string?)x?["id"];
                // Cancelled events are left out, so they are not counted as present on the
                // calendar.
                if (xid is not null && (string?)x?["status"] != "cancelled")
                    elenco.Add(xid);
            }

            prossima = (string?)risp.Item2?["nextPageToken"];
            if (prossima is null) break;
        }
        return elenco;
    }
}
