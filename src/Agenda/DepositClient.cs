/*
 * Talks to a remote licensing service over HTTP and keeps a per-user JSON state file holding the
 * encrypted session token, identity fields and the last server-signed attestation. Requests go
 * through SendHttpAsync, which adds the user agent, an Authorization header built from the
 * decrypted token and an optional product header. SendAsync turns any non-success response into a
 * ServiceException that carries the HTTP status. Registration and linking store a new token via
 * ApplySession, while FetchProfileAsync verifies an Ed25519-signed attestation before caching it.
 * GetStatusAsync prefers a live fetch and falls back to EvaluateCachedStatus, which accepts the
 * cached attestation only inside its signed time window and when the clock has not moved
 * backwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Microsoft.Win32;
using Texts = Resources2.Texts;

namespace Agenda;

/// <summary>
/// Cliente del servizio remoto "PTT Deposito": registrazione, sessione e cache locale dello stato firmata Ed25519.
/// </summary>
public sealed class DepositClient
{
    public const int ExpiryHours = 72;
    public const string ServiceName = "PTT Deposito";
    /// <summary>
    /// One client is shared by all instances. Each request also gets its own cancellation timeout,
    /// so the shorter of the two limits applies; for example, the default 15 seconds wins over 300.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
    private readonly string baseUrl;
    private readonly string statePath;
    /// <summary>
    /// Public key used to check the signature on state attestations. It is decoded in the
    /// constructor, so a malformed base64 string throws there.
    /// </summary>
    private readonly byte[] stateKey;
    /// <summary>
    /// Mutable state that is persisted by SaveState and read back when the next instance is
    /// constructed.
    /// </summary>
    private SessionState state;

    public DepositClient()
        : this(Texts.f(), null, Texts.GQ())
    {
    }

    internal DepositClient(string url, string? cartella, string chiaveStatoBase64)
    {
        baseUrl = url.TrimEnd('/');
        stateKey = Convert.FromBase64String(chiaveStatoBase64);
        var dir = cartella ?? LicenseManager.CartellaDati;
        Directory.CreateDirectory(dir);
        statePath = Path.Combine(dir, Texts.Gq());
        // A missing, unreadable or undeserializable file yields a fresh SessionState with a new
        // installation GUID. Attestations bound to the old GUID then fail the installation check
        // in ValidateSignedState.
        try { state = File.Exists(statePath) ? JsonSerializer.Deserialize<SessionState>(File.ReadAllText(statePath)) ?? new SessionState() : new SessionState(); }
        catch { state = new SessionState(); }
        // Saves at once so that a freshly generated installation GUID is persisted before any
        // request sends it.
        SaveState();
    }

    private sealed class SessionState
    {
        /// <summary>
        /// Sent with registration and linking requests, and compared with the value inside every
        /// signed attestation.
        /// </summary>
        public string Installazione { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Holds DPAPI-protected, base64-encoded token bytes, never the plain token; see the Token
        /// property.
        /// </summary>
        public string TokenCifrato { get; set; } = Texts.E();
        public string CodiceFiscale { get; set; } = Texts.E();
        public string Nome { get; set; } = Texts.E();
        public string UltimoStato { get; set; } = Texts.E();
        public long UltimoControllo { get; set; }
        public string Attestato { get; set; } = Texts.E();
        public string Firma { get; set; } = Texts.E();
        /// <summary>
        /// Highest Unix time seen by CheckClock, kept both here and in the registry.
        /// </summary>
        public long OraMassima { get; set; }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so a reader never sees a
    /// half-written file. Putting the process ID in the temporary name keeps two processes from
    /// sharing one.
    /// </summary>
    private void SaveState()
    {
        const int maxRetries = 5;
        var temp = statePath + Texts.Cj() + Environment.ProcessId + Texts.M();
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        // With maxRetries 5, an IOException is retried after 200 ms on attempts 0 to 4. A sixth
        // consecutive failure does not match the filter and propagates to the caller.
        for (var i = 0; ; i++)
            try { File.WriteAllText(temp, json); File.Move(temp, statePath, true); break; }
            catch (IOException) when (i < maxRetries) { Thread.Sleep(200); }
    }

    private string Token
    {
        get
        {
            if (state.TokenCifrato == Texts.E()) return Texts.E();
            // Unprotect is scoped to the current Windows user. If decryption fails, for example
            // because another user is running or the data is corrupt, the token reads as unset and
            // Registrato becomes false.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.TokenCifrato), null, DataProtectionScope.CurrentUser)); }
            catch { return Texts.E(); }
        }
        // The unset marker is stored as it is; any other value is encrypted with DPAPI and
        // base64-encoded.
        set => state.TokenCifrato = value == Texts.E() ? Texts.E() : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public bool Registrato => Token != Texts.E();

    internal string TokenSegnalazioni => Token;
    public string Installazione => state.Installazione;
    public string CodiceFiscale => state.CodiceFiscale;
    public string Nome => state.Nome;
    public JsonObject UltimoStato
    {
        // Returns a fresh empty object whenever nothing is cached or the cached text is not a JSON
        // object. Callers may modify the result without touching the stored string.
        get => state.UltimoStato != Texts.E() && JsonNode.Parse(state.UltimoStato) is JsonObject o ? o : new JsonObject();
    }

    // ---------- HTTP ----------
    private async Task<JsonObject> SendAsync(HttpMethod method, string path, object? corpo = null, int timeoutSeconds = 15, string? prodotto = null)
    {
        var response = await SendHttpAsync(method, path, corpo, timeoutSeconds, prodotto);
        var text = await response.Content.ReadAsStringAsync();
        // The exception carries the numeric HTTP status, and GetStatusAsync uses it to tell
        // session expiry apart from other client errors and from server errors.
        if (!response.IsSuccessStatusCode) throw new ServiceException(ExtractError(text, response.StatusCode), (int)response.StatusCode);
        // An empty body, or a body whose JSON is not an object, gives an empty object rather than
        // null.
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : (JsonNode.Parse(text) as JsonObject ?? new JsonObject());
    }

    private async Task<HttpResponseMessage> SendHttpAsync(HttpMethod method, string path, object? corpo, int timeoutSeconds, string? prodotto = null)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        var req = new HttpRequestMessage(method, baseUrl + path);
        req.Headers.UserAgent.ParseAdd(Texts.oj() + AppInfo.Versione);
        var token = Token;
        // The header is added only when a decrypted token exists, so unregistered calls such as
        // RegisterAsync go out without one.
        if (token != null && token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue(Texts.oK(), token);
        if (prodotto != null) req.Headers.Add(Texts.ok(), prodotto);
        if (corpo != null) req.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, Texts.oL());
        return await Http.SendAsync(req, cts.Token);
    }

    private static string ExtractError(string body, HttpStatusCode status)
    {
        // Uses the service's error field when the body is JSON that has it as a string. Otherwise
        // the message is built from the numeric status code.
        try { if (JsonNode.Parse(body)?[Texts.GR()]?.GetValue<string>() is { } message) return message; } catch { }
        return Texts.Gr() + (int)status + Texts.bx();
    }

    // ---------- Registrazione ----------
    public async Task RegisterAsync(ActivationRequest request)
    {
        var fiscalCode = IdentifierValidator.Normalize(request.CodiceFiscale);
        // Validation runs before any network call. Status 0 marks these as local errors, not HTTP
        // ones.
        if (!IdentifierValidator.IsValidFiscalCode(fiscalCode)) throw new ServiceException(Texts.on(), 0);
        if (!IdentifierValidator.IsValidVatNumber(request.PartitaIva)) throw new ServiceException(Texts.oO(), 0);
        var body = new Dictionary<string, object?>
            {
                [Texts.P()] = request.Nome.Trim(), [Texts.Q()] = request.Cognome.Trim(), [Texts.W()] = request.Email.Trim(),
                [Texts.o()] = fiscalCode, [Texts.X()] = request.PartitaIva.Trim(), [Texts.Y()] = request.SdiOPec.Trim(),
                [Texts.R()] = request.Studio.Trim(), [Texts.S()] = request.Indirizzo.Trim(), [Texts.T()] = request.Cap.Trim(),
                [Texts.U()] = request.Comune.Trim(), [Texts.V()] = request.Provincia.Trim().ToUpperInvariant(), [Texts.oE()] = request.Password,
                [Texts.oP()] = request.AccettaCondizioni, [Texts.op()] = request.ApprovaClausole,
                [Texts.GT()] = (object?)state.Installazione,
            };
        var result = await SendAsync(HttpMethod.Post, Texts.oo(), body);
        // Identity fields are set only after SendAsync succeeds, because a failed request throws
        // before reaching this line.
        state.CodiceFiscale = fiscalCode;
        state.Nome = request.Nome.Trim() + Texts.bA() + request.Cognome.Trim();
        ApplySession(result);
    }

    public async Task<bool> LinkFiscalCodeAsync(string fiscalCode, string password = "")
    {
        var normalized = IdentifierValidator.Normalize(fiscalCode);
        var result = await SendAsync(HttpMethod.Post, Texts.od(),
            new Dictionary<string, object?>
            {
                [Texts.o()] = normalized,
                [Texts.oE()] = password,
                [Texts.GT()] = (object?)state.Installazione,
            });
        state.CodiceFiscale = normalized;
        ApplySession(result);
        // A failure to fetch the profile is ignored; the link has already succeeded and its
        // session is saved.
        try { await FetchProfileAsync(); } catch { }
        // The flag is read from the link response. The token was already removed from that object
        // by ApplySession.
        return result[Texts.oe()]?.GetValue<bool>() ?? false;
    }

    public async Task<string> RequestTokenAsync(string fiscalCode)
    {
        var result = await SendAsync(HttpMethod.Post, Texts.om(), new Dictionary<string, object?> { [Texts.o()] = IdentifierValidator.Normalize(fiscalCode) });
        // Falls back to a fixed text when the response lacks the expected field.
        return result[Texts.kV()]?.ToString() ?? Texts.oN();
    }

    /// <summary>
    /// Returns null on success or the service's error message on a ServiceException. Other
    /// exceptions, such as network failures, still propagate.
    /// </summary>
    public async Task<string?> RequestResetAsync(string identifier, string code)
    {
        try
        {
            await SendAsync(HttpMethod.Post, Texts.of(), new Dictionary<string, object?> { [Texts.oG()] = identifier, [Texts.og()] = code });
            return null;
        }
        catch (ServiceException ex) { return ex.Message; }
    }

    private void ApplySession(JsonObject result)
    {
        // Removing the token from the response keeps it from flowing on with that object. The
        // cached attestation is cleared because it belonged to the previous session.
        Token = result[Texts.GS()]?.GetValue<string>() ?? Texts.E();
        result.Remove(Texts.GS());
        state.UltimoStato = Texts.E(); state.Attestato = Texts.E(); state.Firma = Texts.E();
        SaveState();
    }

    private void StoreState(JsonObject status, string attestato, string firma)
    {
        state.UltimoStato = status.ToJsonString();
        state.Attestato = attestato;
        state.Firma = firma;
        state.UltimoControllo = Now();
        // The display name is rebuilt only when the status includes the first-name field.
        if (status[Texts.P()] != null) { state.Nome = (status[Texts.P()] + Texts.bA() + status[Texts.Q()]).Trim(); }
        SaveState();
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ---------- Verifica firma dello stato ----------
    internal JsonObject? ValidateSignedState(string attestato, string firma, string prodotto = "PTT Desk")
    {
        try
        {
            var payload = Convert.FromBase64String(attestato);
            if (!Ed25519Verifier.Verify(stateKey, payload, Convert.FromBase64String(firma))) return null;
            if (JsonNode.Parse(payload) is not JsonObject signed) return null;
            if (signed[Texts.Gs()]?.GetValue<string>() != prodotto) return null;
            if ((signed[Texts.GT()]?.GetValue<string>() ?? Texts.E()) != state.Installazione) return null;
            // The fiscal code check is skipped while no fiscal code is known locally;
            // FetchProfileAsync then adopts the signed value.
            if (state.CodiceFiscale != Texts.E() && signed[Texts.o()]?.GetValue<string>() != state.CodiceFiscale) return null;
            return signed;
        }
        catch { return null; }
    }

    private bool CheckClock()
    {
        var max = Math.Max(state.OraMassima, ReadMaxTime());
        var now = Now();
        // Allows 600 seconds of slack. Example: with a stored maximum of 1000, now 300 fails
        // because 900 < 1000, while now 500 passes because 1100 ≥ 1000.
        if (now + 600 < max) return false; // orologio tornato indietro
        // Only a newer time advances the stored maximum, writing it both to the state file and to
        // the registry.
        if (now > state.OraMassima) { state.OraMassima = now; SaveState(); WriteMaxTime(now); }
        return true;
    }

    /// <summary>Massimo orario visto (nel Registro, fuori dalla cartella dati, così reinstallare non lo annulla).</summary>
    private static long ReadMaxTime()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Texts.Gt());
            // A missing key or value reads as 0, and any registry error also gives 0, so only the
            // state file value remains in force.
            return Convert.ToInt64(key?.GetValue(Texts.GU()) ?? 0L);
        }
        catch { return 0; }
    }

    private static void WriteMaxTime(long value)
    {
        try { using var key = Registry.CurrentUser.CreateSubKey(Texts.Gt()); key.SetValue(Texts.GU(), value, RegistryValueKind.QWord); }
        catch { }
    }

    public void ClearSession()
    {
        // Clears the token and the cached attestation but keeps the installation GUID and identity
        // fields.
        Token = Texts.E();
        state.UltimoStato = Texts.E(); state.Attestato = Texts.E(); state.Firma = Texts.E();
        SaveState();
    }

    /// <summary>Sincronizza stato e attestato dal deposito.</summary>
    public async Task<JsonObject> FetchProfileAsync()
    {
        var result = await SendAsync(HttpMethod.Get, Texts.os());
        var attestato = result[Texts.oc()]?.GetValue<string>() ?? Texts.E();
        var firma = result[Texts.oD()]?.GetValue<string>() ?? Texts.E();
        var signed = ValidateSignedState(attestato, firma, Texts.F()) ?? throw new ServiceException(Texts.oT(), 403);
        // The unsigned copies of the two fields in the response must equal the signed ones;
        // otherwise the response is rejected with status 403.
        if (signed[Texts.fv()]?.GetValue<string>() != result[Texts.fv()]?.GetValue<string>()
            || (signed[Texts.cr()]?.GetValue<long>() ?? 0) != (result[Texts.cr()]?.GetValue<long>() ?? 0)) throw new ServiceException(Texts.ot(), 403);
        // Rejects attestations timestamped more than one day from local time. Example: signed
        // 100000 and now 190000 differ by 90000 > 86400, so it throws with status 400.
        if (Math.Abs(Now() - (signed[Texts.GV()]?.GetValue<long>() ?? 0)) > 86400) throw new ServiceException(Texts.oU(), 400);
        if (state.CodiceFiscale == Texts.E()) state.CodiceFiscale = signed[Texts.o()]?.GetValue<string>() ?? Texts.E(); // CF noto solo firmato
        // The attestation and signature are removed from the status and stored separately by
        // StoreState.
        result.Remove(Texts.oc()); result.Remove(Texts.oD());
        CheckClock();
        StoreState(result, attestato, firma);
        return result;
    }

    public async Task<bool> CheckSubscriptionAsync()
    {
        if (!Registrato) return false;
        try
        {
            // Sends the product header and expects an attestation for that same product. Any
            // failure, including network errors, returns false.
            var result = await SendAsync(HttpMethod.Get, Texts.oC(), null, 15, Texts.CM());
            var signed = ValidateSignedState(result[Texts.oc()]?.GetValue<string>() ?? Texts.E(), result[Texts.oD()]?.GetValue<string>() ?? Texts.E(), Texts.CM());
            if (signed == null || !(signed[Texts.Gu()]?.GetValue<bool>() ?? false)) return false;
            var stato = signed[Texts.fv()]?.GetValue<string>();
            if (stato != Texts.m() && stato != Texts.cU()) return false;
            // Valid up to and including the signed expiry second; a missing expiry counts as 0 and
            // fails.
            return !(Now() > (signed[Texts.Gv()]?.GetValue<long>() ?? 0));
        }
        catch { return false; }
    }

    // ---------- Stato ----------
    public async Task<LicenseStatus> GetStatusAsync()
    {
        if (!Registrato) return new LicenseStatus(false, Texts.ay(), Texts.ou() + 15 + Texts.oV(), new JsonObject());
        // Status 401 drops the session. Other HTTP statuses from 1 to 499, including the 400 and
        // 403 raised by FetchProfileAsync, report the server message. Status 0, statuses of 500
        // and above, timeouts and other exceptions fall back to the cached attestation.
        try { return ParseStatus(await FetchProfileAsync()); }
        catch (ServiceException ex) when (ex.Status == 401)
        {
            ClearSession();
            return new LicenseStatus(false, Texts.ay(), Texts.ov(), new JsonObject());
        }
        catch (ServiceException ex) when (ex.Status != 0 && ex.Status < 500)
        {
            return new LicenseStatus(false, Texts.GW(), ex.Message, new JsonObject());
        }
        catch (Exception)
        {
            return EvaluateCachedStatus();
        }
    }

    private LicenseStatus EvaluateCachedStatus()
    {
        // The cache is checked the same way as a live response, so a cache written for another
        // installation or fiscal code is rejected.
        var signed = ValidateSignedState(state.Attestato, state.Firma, Texts.F());
        var now = Now();
        var valid = signed != null && CheckClock() && (signed[Texts.Gu()]?.GetValue<bool>() ?? false);
        if (valid)
        {
            var stato = signed![Texts.fv()]?.GetValue<string>();
            valid = stato == Texts.m() || stato == Texts.cU();
        }
        // The valid window runs from the signed issue time minus 600 seconds to the signed expiry.
        // A missing issue time becomes long.MaxValue and a missing expiry becomes 0, and either
        // one makes the cache invalid.
        valid = valid
            && now >= (signed![Texts.GV()]?.GetValue<long>() ?? long.MaxValue) - 600
            && now <= (signed[Texts.Gv()]?.GetValue<long>() ?? 0);
        if (!valid) return new LicenseStatus(false, Texts.GW(), Texts.Gw(), new JsonObject());
        var status = UltimoStato;
        // The signed status and expiry overwrite the unsigned cached copies before they are
        // returned.
        status[Texts.fv()] = signed![Texts.fv()]!.GetValue<string>();
        status[Texts.cr()] = signed[Texts.cr()]!.GetValue<long>();
        return new LicenseStatus(true, status[Texts.fv()]!.GetValue<string>(), Texts.GX(), status);
    }

    public static LicenseStatus ParseStatus(JsonObject status)
    {
        var stato = status[Texts.fv()]?.GetValue<string>() ?? Texts.E();
        if (stato == Texts.m())
        {
            var count = status[Texts.Gx()]?.GetValue<int>() ?? 0;
            // A count of exactly 1 uses its own text. Any other count, including a missing one
            // read as 0, is built into the message.
            return new LicenseStatus(true, stato, Texts.GY() + (count == 1 ? Texts.GZ() : Texts.Gy() + count + Texts.Bb()) + Texts.Cj(), status);
        }
        if (stato == Texts.cU())
        {
            // The first flag takes priority over the second, and the last text covers neither flag
            // being set.
            var message = status[Texts.Gz()]?.GetValue<bool>() ?? false
                ? Texts.gB()
                : status[Texts.gA()]?.GetValue<bool>() ?? false ? Texts.ga() : Texts.CE();
            return new LicenseStatus(true, stato, message, status);
        }
        return status[Texts.gb()]?.GetValue<string>() == Texts.gC()
            ? new LicenseStatus(false, Texts.GW(), Texts.gc(), status)
            : new LicenseStatus(false, Texts.GW(), Texts.gD(), status);
    }

    public LicenseData BuildInvoice(LicenseStatus status)
    {
        var expiry = status.Dettagli[Texts.cr()]?.GetValue<long>() ?? 0;
        // A missing or zero expiry falls back to tomorrow's date.
        var until = expiry > 0 ? DateTimeOffset.FromUnixTimeSeconds(expiry).LocalDateTime : DateTime.Today.AddDays(1);
        return new LicenseData(Texts.J(), CodiceFiscale, Nome, status.Stato == Texts.m() ? Texts.gE() : Texts.gd(), DateTime.Today.ToString(Texts.n()), until.ToString(Texts.n()), Texts.Dd(), Texts.ge());
    }

    public async Task<string> RequestOtpAsync(string value)
    {
        var result = await SendAsync(HttpMethod.Post, Texts.ol(), new Dictionary<string, object?> { [Texts.cq()] = value });
        return result[Texts.oi()]?.GetValue<string>() ?? throw new ServiceException(Texts.oM(), 0);
    }

    public async Task<Dictionary<string, string>> FetchDictionaryAsync()
    {
        var result = await SendAsync(HttpMethod.Get, Texts.oF());
        // Each value becomes its JSON text, and null values become the Texts.E() value.
        return result.ToDictionary(entry => entry.Key, entry => entry.Value?.ToString() ?? Texts.E());
    }

    public async Task<string?> SendFormAsync(Dictionary<string, string> form)
    {
        try
        {
            var result = await SendAsync(HttpMethod.Post, Texts.oF(), form);
            if (result[Texts.P()] != null)
            {
                state.Nome = (result[Texts.P()] + Texts.bA() + result[Texts.Q()]).Trim();
                SaveState();
            }
            return null;
        }
        catch (ServiceException ex) { return ex.Message; }
    }

    public async Task<string> RequestNewTokenAsync()
    {
        var result = await SendAsync(HttpMethod.Post, Texts.oI(), new Dictionary<string, object?>());
        return result[Texts.oi()]?.GetValue<string>() ?? throw new ServiceException(Texts.oJ(), 0);
    }

    public async Task<JsonObject?> FetchByIdAsync(string id)
    {
        try
        {
            var result = await SendAsync(HttpMethod.Get, Texts.oH() + Uri.EscapeDataString(id));
            // Returns the response only when its flag field is true. Any error, including a
            // network failure, returns null.
            return result[Texts.oh()]?.GetValue<bool>() ?? false ? result : null;
        }
        catch { return null; }
    }

    public async Task<string> DownloadDocumentAsync(JsonObject document, string publicKey)
    {
        // The download path comes from the document itself and uses the 300-second timeout instead
        // of the 15-second default.
        var response = await SendHttpAsync(HttpMethod.Get, document[Texts.oi()]!.GetValue<string>(), null, 300);
        if (!response.IsSuccessStatusCode) throw new ServiceException(ExtractError(await response.Content.ReadAsStringAsync(), response.StatusCode), (int)response.StatusCode);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The comparison ignores case because both sides are lowercased.
        if (hash != document[Texts.oQ()]?.GetValue<string>()?.ToLowerInvariant()) throw new ServiceException(Texts.oq(), 0);
        // The signature covers the lowercase hex text of the hash as ASCII bytes, not the raw
        // digest; the file is written only after both checks pass. The identifier is covered by
        // neither, so only its file name is kept and the file stays in the downloads folder.
        VerifySignature(hash, document[Texts.oD()]?.GetValue<string>() ?? Texts.E(), publicKey);
        var path = Path.Combine(Path.GetDirectoryName(statePath)!, Texts.oR(), Path.GetFileName(Texts.@or() + document[Texts.MU()] + Texts.oS()));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    public static void VerifySignature(string hash, string signature, string publicKey)
    {
        bool valid;
        // Bad base64 in the key or signature counts as a failed verification, so every failure
        // ends in the same ServiceException with status 0.
        try { valid = Ed25519Verifier.Verify(Convert.FromBase64String(publicKey), Encoding.ASCII.GetBytes(hash), Convert.FromBase64String(signature)); }
        catch { valid = false; }
        if (!valid) throw new ServiceException(Texts.gF(), 0);
    }
}
