/*
 * Hosts a WebView2 browser and manages a signed-in session with a remote web service.
 * InitializeAsync builds the browser and hooks its events: it picks client certificates for the
 * service's hosts, and it reads network responses through a DevTools event receiver to capture an
 * identity code. Scripts run in the page through EvaluateScriptAsync, which CheckSessionAsync,
 * PingSessionAsync and the identity lookups all use. The identity (code plus source label) and the
 * site cookies are saved to files encrypted with DPAPI for the current user, and RestoreSession
 * later applies them back. Navigation requested before the browser exists is held in
 * PaginaInAttesa until NavigatePending replays it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using App.Resources;
using Texts = Resources2.Texts;

namespace Agenda;

public sealed class WebSessionManager
{
    public const string NirIndexUrl = "https://sigit.finanze.it/NIRWeb/index.do";

    public const string NirCnsIndexUrl = "https://sigitcns.finanze.it/NIRWebCNS/index.do";

    public const string CnsSmartCardUrl = "https://sigitcns.finanze.it/GestioneCNS/smartCard.do?showFormAssegnazione=showFormAssegnazione";

    public static readonly IReadOnlyDictionary<string, string> LabelMap = new Dictionary<string, string> {
      [Texts.Cs()] = Texts.GD(),
      [Texts.CS()] = Texts.Gd(),
      [Texts.CQ()] = Texts.GE(),
      [Texts.DG()] = Texts.Ge()
    };

    private readonly WebView2 view;

    /// <summary>
    /// Recomputed from the current page on every read. A source starting with Texts.fj() selects
    /// that base, and one starting with Texts.fK() or Texts.fk() selects Texts.fK(). Any other page
    /// keeps whichever base was chosen last.
    /// </summary>
    public string BaseNir {
      get {
        var source = this.Vista.Source?.ToString() ?? Texts.E();
        if (source.StartsWith(Texts.fj())) this.baseNir = Texts.fj();
        else if (source.StartsWith(Texts.fK()) || source.StartsWith(Texts.fk())) this.baseNir = Texts.fK();
        return this.baseNir;
      }
    }
    /// <summary>
    /// Starts as Texts.fK() and is only changed by the BaseNir getter, so it remembers the last
    /// recognised site while the browser is elsewhere.
    /// </summary>
    private string baseNir = Texts.fK();

    public WebView2 Vista => this.view;

    public WebSessionManager() {
      this.view = new WebView2 { Dock = DockStyle.Fill };
    }

    /// <summary>
    /// Read only inside InitializeAsync, so it must be set before that call to add Texts.OA() to
    /// the browser arguments.
    /// </summary>
    public static bool SenzaGpu { get; set; }

    /// <summary>
    /// Holds null until InitializeAsync assigns the environment created on the
    /// ProfileStore.CartellaBrowser folder.
    /// </summary>
    public CoreWebView2Environment Ambiente { get; private set; } = null!;

    private string identityCode = Texts.E();

    private string identitySource = Texts.E();

    /// <summary>
    /// Order matters. The environment and core must exist before any settings or handlers are
    /// attached. The DevTools receiver is subscribed before the Texts.OB() call, so events caused
    /// by that call reach the handler. The stored identity is loaded last.
    /// </summary>
    public async Task InitializeAsync() {
      var arguments = Texts.nz();
      if (SenzaGpu) arguments += Texts.OA();
      this.Ambiente = await CoreWebView2Environment.CreateAsync(null, ProfileStore.CartellaBrowser, new CoreWebView2EnvironmentOptions(arguments));
      await this.Vista.EnsureCoreWebView2Async(this.Ambiente);
      var core = this.Vista.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsStatusBarEnabled = true;
      core.NavigationCompleted += (_, args) => {
        // Cancelled navigations are normal when a new navigation replaces one in progress, so they
        // are not reported.
        if (args.IsSuccess || args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        // Only the host and path are logged, so query strings never reach the report.
        var location = Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) ? uri.Host + uri.AbsolutePath : Texts.E();
        ErrorReporter.WriteReport(Texts.nu(), $"{args.WebErrorStatus}{Texts.nV()}{args.HttpStatusCode}{Texts.nv()}{location}", Texts.nW(), null, false);
      };
      // Pop-up windows are suppressed and their address is opened in this same view.
      core.NewWindowRequested += (_, args) => { args.Handled = true; core.Navigate(args.Uri); };
      // With the built-in dialogs off, every alert, confirm or prompt goes through the handler
      // below.
      core.Settings.AreDefaultScriptDialogsEnabled = false;
      core.ScriptDialogOpening += (_, args) => {
        var message = (args.Message ?? Texts.E()).Trim();
        // Every dialog is logged, with the message cut to 300 characters.
        ErrorReporter.WriteReport(Texts.nw(), $"{args.Kind}{Texts.Dx()}{(message.Length > 300 ? message[..300] : message)}", Texts.nX(), null, false);
        // When the view is hidden or its form lacks focus, the dialog is accepted at once so page
        // scripts do not stall waiting for an answer.
        if (!this.Vista.Visible || this.Vista.FindForm() is not { } form || !form.ContainsFocus) { args.Accept(); return; }
        // Alerts get an OK box and other kinds get OK/Cancel. Only OK accepts; otherwise the
        // dialog is left unaccepted.
        if ((args.Kind == CoreWebView2ScriptDialogKind.Alert
              ? MessageBox.Show(this.Vista.FindForm(), message, Texts.eO(), MessageBoxButtons.OK)
              : MessageBox.Show(this.Vista.FindForm(), message, Texts.eO(), MessageBoxButtons.OKCancel)) == DialogResult.OK) args.Accept();
      };
      core.ClientCertificateRequested += (_, args) => {
        // Requests from hosts outside the Texts.nT() suffix are left to WebView2's default
        // handling.
        if (!args.Host.EndsWith(Texts.nT(), StringComparison.OrdinalIgnoreCase)) return;
        var certificates = args.MutuallyTrustedCertificates.Where(certificate => HasClientAuthentication(certificate.ToX509Certificate2())).ToList();
        // With no certificate valid for client authentication, the request falls back to default
        // handling. With exactly one, it is picked without asking.
        if (certificates.Count == 0) return;
        if (certificates.Count == 1) { SelectCertificate(certificates[0]); return; }
        // With several certificates, the request is deferred and the chooser runs on the UI
        // thread. The finally block completes the deferral even if the dialog throws, so the
        // request never hangs.
        var deferral = args.GetDeferral();
        this.Vista.BeginInvoke(new Action(() => {
          try { SelectCertificate(this.ChooseCertificate(certificates)); } finally { deferral.Complete(); }
        }));

        // A null choice cancels the request, so no certificate is sent. A real choice also sets
        // the identity from the certificate subject, labelled Texts.CQ().
        void SelectCertificate(CoreWebView2ClientCertificate? certificate) {
          if (certificate is null) {
            args.Cancel = true;
            args.Handled = true;
            return;
          }
          args.SelectedCertificate = certificate;
          args.Handled = true;
          this.SetIdentity(FiscalCodeUtils.ExtractFiscalCode(certificate.ToX509Certificate2().Subject), Texts.CQ());
        }
      };
      // Inspects each received DevTools event and keeps only responses whose Texts.oX() field
      // equals Texts.pz().
      var receiver = core.GetDevToolsProtocolEventReceiver(Texts.Oa());
      receiver.DevToolsProtocolEventReceived += async (_, args) => {
        try {
          using var document = JsonDocument.Parse(args.ParameterObjectAsJson);
          var response = document.RootElement.GetProperty(Texts.pZ());
          if (response.GetProperty(Texts.oX()).GetString() != Texts.pz()) return;
          string? body = response.TryGetProperty(Texts.QA(), out var text) ? text.GetString() : null;
          // If the body is not inline but the Texts.Qa() flag is set, the body is fetched
          // separately by request id.
          if (body == null && response.TryGetProperty(Texts.Qa(), out var flag) && flag.GetBoolean()) {
            var requestId = document.RootElement.GetProperty(Texts.QB()).GetString();
            using var reply = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(Texts.Qb(), JsonSerializer.Serialize(new { requestId })));
            body = reply.RootElement.GetProperty(Texts.QA()).GetString();
          }
          // Only bodies containing Texts.QC() are decoded. A decoded value equal to Texts.E() is
          // ignored, and any parse or protocol error drops the event silently.
          if (body is null || !body.Contains(Texts.QC())) return;
          var code = FiscalCodeUtils.DecodeTokenCode(body);
          if (code != Texts.E()) this.SetIdentity(code, Texts.Qc());
        } catch { }
      };
      await core.CallDevToolsProtocolMethodAsync(Texts.OB(), Texts.Ob());
      this.LoadStoredIdentity();
    }

    /// <summary>
    /// Shows a modal list of certificates. Items are added in the same order as the list, so the
    /// selected index maps straight back to a certificate. Returns null on cancel or when nothing
    /// is selected.
    /// </summary>
    private CoreWebView2ClientCertificate? ChooseCertificate(List<CoreWebView2ClientCertificate> certificates) {
      using var form = new Form { Text = Texts.fM(), Size = new Size(560, 300), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
      Theme.ApplyFormStyle(form);
      var list = new ListBox { Dock = DockStyle.Fill, Font = Theme.CreateFont(10f), IntegralHeight = false };
      foreach (var certificate in certificates) list.Items.Add(certificate.DisplayName + Texts.fm() + certificate.ValidTo.ToString(Texts.CG()) + Texts.bx());
      list.SelectedIndex = 0;
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
      var ok = new GlyphButton(Texts.fN(), PttStile.Glifo.Carta) { IsPrimary = true, DialogResult = DialogResult.OK };
      var cancel = new GlyphButton(Texts.aa(), PttStile.Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
      buttons.Controls.AddRange([ok, cancel]);
      form.Controls.Add(list); form.Controls.Add(buttons);
      form.AcceptButton = ok; form.CancelButton = cancel;
      return form.ShowDialog(this.Vista.FindForm()) == DialogResult.OK && list.SelectedIndex >= 0 ? certificates[list.SelectedIndex] : null;
    }

    /// <summary>
    /// Set when a navigation was requested before CoreWebView2 existed, and cleared by
    /// NavigatePending.
    /// </summary>
    public string? PaginaInAttesa { get; private set; }

    public string CfIdentita {
      get => this.identityCode;
      private set => this.identityCode = value;
    }

    public string FonteIdentita {
      get => this.identitySource;
      private set => this.identitySource = value;
    }

    private static string FileIdentita => Path.Combine(LicenseManager.CartellaDati, Texts.fl());

    /// <summary>
    /// A Texts.E() code is ignored. Otherwise the identity is kept in memory first, then written as
    /// code + Texts.fL() + source, encrypted for the current user. A failed write leaves the
    /// in-memory identity in place.
    /// </summary>
    private void SetIdentity(string code, string source) {
      if (code == Texts.E()) return;
      this.CfIdentita = code; this.FonteIdentita = source;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(FileIdentita)!);
        File.WriteAllBytes(FileIdentita, ProtectedData.Protect(Encoding.UTF8.GetBytes(code + Texts.fL() + source), null, DataProtectionScope.CurrentUser));
      } catch { }
    }

    /// <summary>
    /// Clears both the in-memory identity and its file; a failed delete is ignored.
    /// </summary>
    public void ClearIdentity() {
      this.CfIdentita = Texts.E(); this.FonteIdentita = Texts.E();
      try { if (File.Exists(FileIdentita)) File.Delete(FileIdentita); } catch { }
    }

    /// <summary>
    /// Restores the identity only when the session file also exists, so an identity without saved
    /// cookies stays unloaded. The decrypted text is split on '|', and the first part must pass
    /// IsValidFiscalCode. Decryption or read failures leave the identity unchanged.
    /// </summary>
    private void LoadStoredIdentity() {
      try {
        if (!File.Exists(FileIdentita) || !File.Exists(FileSessione)) return;
        var parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileIdentita), null, DataProtectionScope.CurrentUser)).Split('|');
        if (IdentifierValidator.IsValidFiscalCode(parts[0])) { this.CfIdentita = parts[0]; this.FonteIdentita = parts.Length > 1 ? parts[1] : Texts.E(); }
      } catch { }
    }

    /// <summary>
    /// Runs the Texts.Ok() script and reads three fields from the result. Any failure, whether
    /// timeout, script error or missing property, yields (Texts.E(), Texts.E(), false).
    /// </summary>
    public async Task<(string, string, bool)> FetchIdentityAsync() {
      try {
        var result = await this.EvaluateScriptAsync(Texts.Ok(), 180);
        return (result.GetProperty(Texts.OL()).GetString() ?? Texts.E(), result.GetProperty(Texts.Ol()).GetString() ?? Texts.E(), result.GetProperty(Texts.OM()).GetBoolean());
      } catch {
        return (Texts.E(), Texts.E(), false);
      }
    }

    /// <summary>
    /// Tries three sources in order: the page script, then the in-memory identity, then the
    /// embedded script run with url. The embedded script's status is written to cachePath with a
    /// timestamp. If its Texts.fq() flag is true, the normalised url becomes the code. Otherwise
    /// the first, empty-coded result is returned.
    /// </summary>
    public async Task<(string, string, bool)> ResolveIdentityAsync(string url, string cachePath) {
      var identity = await this.FetchIdentityAsync();
      if (identity.Item1 != Texts.E()) return identity;
      if (this.CfIdentita != Texts.E()) return (this.CfIdentita, this.FonteIdentita, true);
      try {
        var status = await this.RunEmbeddedScriptAsync(url);
        try {
          File.WriteAllText(cachePath, DateTime.Now.ToString(Texts.Eh()) + Texts.k() + FormatStatusReport(url, status));
        } catch { }
        if (status.GetProperty(Texts.fq()).GetBoolean()) return (IdentifierValidator.Normalize(url), Texts.E(), true);
      } catch (Exception ex) {
        // Exceptions are recorded in cachePath instead of being thrown; failing to write that file
        // is ignored.
        try { File.WriteAllText(cachePath, Texts.Om() + ex.Message); } catch { }
      }
      return identity;
    }

    /// <summary>
    /// Builds a text report. It has a title line, a line with the two counts and the overall flag,
    /// a blank line, then one line per item. OrderByDescending on a bool puts present items (true)
    /// first.
    /// </summary>
    public static string FormatStatusReport(string title, JsonElement status) {
      var builder = new StringBuilder();
      builder.AppendLine(Texts.fn() + title);
      builder.AppendLine(Texts.fO() + status.GetProperty(Texts.fo()).GetInt32() + Texts.fP() + status.GetProperty(Texts.fp()).GetInt32() + Texts.fQ() + (status.GetProperty(Texts.fq()).GetBoolean() ? Texts.fr() : Texts.fR()));
      builder.AppendLine();
      foreach (var item in status.GetProperty(Texts.fS()).EnumerateArray().OrderByDescending(entry => entry.GetProperty(Texts.fs()).GetBoolean())) {
        var present = item.GetProperty(Texts.fs()).GetBoolean();
        // Mark choice: present and Texts.ft() true gives Texts.fu(); present and false gives
        // Texts.fU(); absent gives Texts.fT(). Only present items get the Texts.fx() detail.
        var mark = present ? (item.GetProperty(Texts.ft()).GetBoolean() ? Texts.fu() : Texts.fU()) : Texts.fT();
        builder.AppendLine(mark + Texts.fV() + item.GetProperty(Texts.fv()).GetString() + Texts.fW() + item.GetProperty(Texts.fw()).GetString() + (present ? Texts.fX() + item.GetProperty(Texts.fx()).GetString() : Texts.E()));
      }
      return builder.ToString();
    }

    /// <summary>
    /// Loads the embedded script and replaces the Texts.nZ() placeholder with the normalised
    /// argument serialised as JSON. Serialising quotes and escapes the value, so it is inserted as
    /// a string literal.
    /// </summary>
    public async Task<JsonElement> RunEmbeddedScriptAsync(string scriptArgument) {
      using var stream = typeof(WebSessionManager).Assembly.GetManifestResourceStream(Texts.ny())!;
      var script = new StreamReader(stream).ReadToEnd().Replace(Texts.nZ(), JsonSerializer.Serialize(IdentifierValidator.Normalize(scriptArgument)));
      return await this.EvaluateScriptAsync(script, 180);
    }

    /// <summary>
    /// Opens the current user's personal store read-only and collects certificates that have a
    /// private key and are valid for client authentication. If there are none, it returns the
    /// Texts.fY() message. Otherwise it resets each one and returns null.
    /// </summary>
    public static string? ResetKeyProviders(string unused) {
      using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      var certificates = store.Certificates.Cast<X509Certificate2>().Where(certificate => certificate.HasPrivateKey && HasClientAuthentication(certificate)).ToList();
      if (certificates.Count == 0) return Texts.fY();
      foreach (var certificate in certificates) ResetKeyProvider(certificate.Thumbprint);
      return null;
    }

    /// <summary>
    /// Reopens the store read-write for each thumbprint; Find is called with validOnly false. A
    /// provider is rewritten to Texts.fZ() only when its name starts with Texts.fy() and is not
    /// already Texts.fZ(). The container name is kept. Errors are ignored per certificate.
    /// </summary>
    private static void ResetKeyProvider(string thumbprint) {
      try {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)) {
          if (NativeCertProperties.ReadKeyProvInfo(certificate.Handle) is { } info
              && info.Item2.StartsWith(Texts.fy(), StringComparison.OrdinalIgnoreCase)
              && !string.Equals(info.Item2, Texts.fZ(), StringComparison.OrdinalIgnoreCase)) {
            NativeCertProperties.WriteKeyProvInfo(certificate.Handle, info.Item1);
          }
        }
      } catch { }
    }

    public async Task ClearCookiesAndOpenAsync(string url) {
      var core = this.Vista.CoreWebView2;
      if (core != null) {
        try {
          // Leading dots are trimmed, so ".host" and "host" domains both match the suffix.
          var cookies = (await core.CookieManager.GetCookiesAsync(Texts.E())).Where(cookie => cookie.Domain.TrimStart('.').EndsWith(Texts.nT(), StringComparison.OrdinalIgnoreCase)).ToList();
          foreach (var cookie in cookies) core.CookieManager.DeleteCookie(cookie);
        } catch { }
      }
      // Navigation still happens when cookie removal fails or the core is not ready yet, in which
      // case it is deferred.
      this.NavigateOrDefer(url);
    }

    /// <summary>
    /// Requires the current local time to fall between NotBefore and NotAfter, plus an enhanced key
    /// usage entry equal to Texts.fz(). Certificates without that extension fail.
    /// </summary>
    public static bool HasClientAuthentication(X509Certificate2 certificate) => certificate.NotAfter >= DateTime.Now && certificate.NotBefore <= DateTime.Now && certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(extension => extension.EnhancedKeyUsages.Cast<Oid>().Any(oid => oid.Value == Texts.fz()));

    public void NavigateOrDefer(string url) {
      if (this.Vista.CoreWebView2 is null) this.PaginaInAttesa = url;
      else this.Vista.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// Returns false without side effects if nothing is pending or the core is still missing.
    /// Otherwise it clears the pending page before navigating, so the page is replayed once.
    /// </summary>
    public bool NavigatePending() {
      var page = this.PaginaInAttesa;
      if (page is null || this.Vista.CoreWebView2 is null) return false;
      this.PaginaInAttesa = null;
      this.Vista.CoreWebView2.Navigate(page);
      return true;
    }

    /// <summary>
    /// The handler is attached before Navigate, so a fast completion is not missed. It takes the
    /// first completion of any navigation. RunContinuationsAsynchronously keeps the awaiting code
    /// from running inside the event handler. A timeout (seconds 60 waits 60000 ms) returns false,
    /// and the handler is always removed.
    /// </summary>
    public async Task<bool> WaitForNavigationAsync(string url, int seconds = 60) {
      var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      EventHandler<CoreWebView2NavigationCompletedEventArgs> gestore = (_, args) => completion.TrySetResult(args.IsSuccess);
      this.Vista.CoreWebView2.NavigationCompleted += gestore;
      try {
        this.Vista.CoreWebView2.Navigate(url);
        return await Task.WhenAny(completion.Task, Task.Delay(seconds * 1000)) == completion.Task && completion.Task.Result;
      } finally { this.Vista.CoreWebView2.NavigationCompleted -= gestore; }
    }

    /// <summary>
    /// Polls about every 700 ms plus script time until the deadline. At 60 seconds that allows at
    /// most about 85 checks. A match needs a page starting with Texts.nY() and containing text,
    /// ignoring case. Script errors just move on to the next poll.
    /// </summary>
    public async Task<bool> WaitForPageTextAsync(string text, int seconds = 60) {
      var deadline = DateTime.Now.AddSeconds(seconds);
      while (DateTime.Now < deadline) {
        await Task.Delay(700);
        try {
          var result = await this.EvaluateScriptAsync(Texts.nx(), 180);
          var page = result.GetString() ?? Texts.E();
          if (page.StartsWith(Texts.nY()) && page.Contains(text, StringComparison.OrdinalIgnoreCase)) return true;
        } catch { }
      }
      return false;
    }

    /// <summary>
    /// Sends the script with awaitPromise and returnByValue, so a promise's settled value comes
    /// back as plain JSON.
    /// </summary>
    public async Task<JsonElement> EvaluateScriptAsync(string script, int timeoutSeconds = 180) {
      var call = this.Vista.CoreWebView2.CallDevToolsProtocolMethodAsync(Texts.ON(), JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true }));
      // On timeout the pending call is not cancelled. A one-line excerpt of at most 160 characters
      // and a 10-second state probe are logged before throwing.
      if (await Task.WhenAny(call, Task.Delay(timeoutSeconds * 1000)) != call) {
        var excerpt = Regex.Replace(script, Texts.gW(), Texts.bA()).Trim();
        if (excerpt.Length > 160) excerpt = excerpt[..160];
        var probe = this.Vista.CoreWebView2.CallDevToolsProtocolMethodAsync(Texts.ON(), JsonSerializer.Serialize(new { expression = Texts.On(), returnByValue = true }));
        var state = await Task.WhenAny(probe, Task.Delay(10000)) == probe ? Texts.OO() + probe.Result + Texts.bx() : Texts.fR();
        ErrorReporter.WriteReport(Texts.Oo(), Texts.OP() + timeoutSeconds + Texts.Op() + this.Vista.Source?.Host + this.Vista.Source?.AbsolutePath + Texts.OQ() + state + Texts.Oq() + excerpt, Texts.OR(), null, false);
        // Minutes use integer division: 180 seconds gives 3, 60 gives 1, 30 gives 0.
        throw new TimeoutException(Texts.Or() + (timeoutSeconds / 60) + Texts.OS());
      }
      using var document = JsonDocument.Parse(await call);
      var root = document.RootElement;
      // A protocol-level error becomes InvalidOperationException, carrying the Texts.Ot()
      // description when present or else the raw error JSON.
      if (root.TryGetProperty(Texts.Os(), out var error)) {
        var message = error.TryGetProperty(Texts.OT(), out var details) && details.TryGetProperty(Texts.Ot(), out var description) ? description.GetString() : error.ToString();
        throw new InvalidOperationException(Texts.OU() + message);
      }
      // Clone lets the value outlive the disposed document. A result with no Texts.OV() property
      // returns default(JsonElement), whose kind is Undefined.
      return root.GetProperty(Texts.Ou()).TryGetProperty(Texts.OV(), out var value) ? value.Clone() : default;
    }

    /// <summary>
    /// Fails early when the core is missing or the page is outside the Texts.OC()/Texts.Oc() sites.
    /// Otherwise it runs a script against BaseNir. A Texts.Og() value containing Texts.OE() is
    /// treated as logged out before the status and body are checked.
    /// </summary>
    public async Task<IdentityResult> CheckSessionAsync() {
      if (this.Vista.CoreWebView2 is null) return new IdentityResult(false, Texts.E(), Texts.Oe());
      var source = this.Vista.Source?.ToString() ?? Texts.E();
      if (!source.StartsWith(Texts.OC()) && !source.StartsWith(Texts.Oc())) return new IdentityResult(false, Texts.E(), Texts.OF());
      try {
        var result = await this.EvaluateScriptAsync(Texts.Of() + this.BaseNir + Texts.OG(), 180);
        if ((result.GetProperty(Texts.Og()).GetString() ?? Texts.E()).Contains(Texts.OE(), StringComparison.OrdinalIgnoreCase)) return new IdentityResult(false, Texts.E(), Texts.OH());
        var body = result.GetProperty(Texts.Oh()).GetString() ?? Texts.E();
        if (IsErrorResponse(result.GetProperty(Texts.OI()).GetInt32(), body)) {
          // Among error responses, a body containing Texts.GA() gets the Texts.OJ() message and
          // others get Texts.Oi().
          return new IdentityResult(false, Texts.E(), body.Contains(Texts.GA(), StringComparison.OrdinalIgnoreCase) ? Texts.OJ() : Texts.Oi());
        }
        return new IdentityResult(true, body, Texts.Oj());
      } catch (Exception ex) { return new IdentityResult(false, Texts.E(), Texts.OK() + ex.Message); }
    }

    /// <summary>
    /// Any one test is enough. For example, status 200 whose body contains Texts.GA() counts as an
    /// error, and so does status 404 with any body.
    /// </summary>
    public static bool IsErrorResponse(int status, string body) => status >= 400 || body.Contains(Texts.GA(), StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(body.Trim(), Texts.Ga());

    /// <summary>
    /// Navigates first, so a missing core just queues the page, then removes the saved files and
    /// the identity.
    /// </summary>
    public void RestartSession() {
      this.NavigateOrDefer(this.BaseNir + Texts.GB());
      DeleteSessionFiles();
      this.ClearIdentity();
    }

    private static string FileSessione => Path.Combine(LicenseManager.CartellaDati, Texts.Gb());

    /// <summary>
    /// Lives under the roaming application-data folder, apart from CartellaDati. RestoreSession
    /// prefers it only when it is newer than FileSessione.
    /// </summary>
    public static string FileSessioneCondivisa => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Texts.GC(), Texts.Gc());

    /// <summary>
    /// Keeps cookies from domains ending in Texts.nT() or Texts.nt(). Expiry is stored as UTC
    /// seconds since the Unix epoch, with 0 for session cookies. Returns false without writing when
    /// no cookie matches. Errors on the main file propagate, while the shared file, which also
    /// carries CfIdentita, is written on a best-effort basis.
    /// </summary>
    public async Task<bool> SaveSessionAsync() {
      if (this.Vista.CoreWebView2 is not { } core) return false;
      var cookies = (await core.CookieManager.GetCookiesAsync(null!)).Where(cookie => cookie.Domain.EndsWith(Texts.nT()) || cookie.Domain.EndsWith(Texts.nt())).Select(cookie => new SessionCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path, cookie.IsSecure, cookie.IsHttpOnly, cookie.IsSession, cookie.IsSession ? 0 : (cookie.Expires.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds)).ToList();
      if (cookies.Count == 0) return false;
      Directory.CreateDirectory(Path.GetDirectoryName(FileSessione)!);
      File.WriteAllBytes(FileSessione, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cookies)), null, DataProtectionScope.CurrentUser));
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(FileSessioneCondivisa)!);
        File.WriteAllBytes(FileSessioneCondivisa, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new SharedSessionData(this.CfIdentita, cookies))), null, DataProtectionScope.CurrentUser));
      } catch { }
      return true;
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be decrypted or parsed, or deserialises to
    /// null.
    /// </summary>
    private static (string, List<SessionCookie>)? ReadSharedSession() {
      try {
        if (!File.Exists(FileSessioneCondivisa)) return null;
        var data = JsonSerializer.Deserialize<SharedSessionData>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileSessioneCondivisa), null, DataProtectionScope.CurrentUser)));
        if (data is null) return null;
        return (data.Cf ?? Texts.E(), data.Cookie);
      } catch {
        return null;
      }
    }

    /// <summary>
    /// The shared file wins only if cf is given, that file is newer than the main one
    /// (DateTime.MinValue when the main file is absent), its code matches cf ignoring case, and it
    /// holds cookies. Otherwise the main file is used. A corrupt main file deletes the session
    /// files.
    /// </summary>
    public bool RestoreSession(string cf = "") {
      if (this.Vista.CoreWebView2 is null) return false;
      var sessionTime = File.Exists(FileSessione) ? File.GetLastWriteTimeUtc(FileSessione) : DateTime.MinValue;
      if (cf != Texts.E() && File.Exists(FileSessioneCondivisa) && File.GetLastWriteTimeUtc(FileSessioneCondivisa) > sessionTime && ReadSharedSession() is { } shared && string.Equals(shared.Item1, cf, StringComparison.OrdinalIgnoreCase) && shared.Item2.Count > 0) return this.ApplyCookies(shared.Item2);
      if (!File.Exists(FileSessione)) return false;
      try {
        var cookies = JsonSerializer.Deserialize<List<SessionCookie>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileSessione), null, DataProtectionScope.CurrentUser)))!;
        return this.ApplyCookies(cookies);
      } catch { DeleteSessionFiles(); return false; }
    }

    /// <summary>
    /// Updated whenever the ping script returns without an error, even when the reply shows the
    /// session as logged out.
    /// </summary>
    public DateTime UltimoMantenimento { get; private set; } = DateTime.MinValue;

    public DateTime FascicoloApertoIl { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Uses a 60-second script timeout instead of the default 180. True needs text other than
    /// Texts.E() that does not contain Texts.OE().
    /// </summary>
    public async Task<bool> PingSessionAsync() {
      if (this.Vista.CoreWebView2 is null) return false;
      var source = this.Vista.Source?.ToString() ?? Texts.E();
      if (!source.StartsWith(Texts.OC()) && !source.StartsWith(Texts.Oc())) return false;
      try {
        var result = await this.EvaluateScriptAsync(Texts.OD() + this.BaseNir + Texts.Od(), 60);
        var text = result.GetString() ?? Texts.E();
        this.UltimoMantenimento = DateTime.Now;
        return text != Texts.E() && !text.Contains(Texts.OE(), StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

    /// <summary>
    /// Any failure while listing processes is reported as not running.
    /// </summary>
    public static bool IsProcessRunning(string name) {
      try {
        return Process.GetProcessesByName(name).Length != 0;
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Rebuilds each cookie. Expiry is restored only for persistent cookies with positive seconds,
    /// converting the Unix epoch back to local time as SaveSessionAsync stored it. Any failure
    /// deletes the session files and returns false.
    /// </summary>
    private bool ApplyCookies(List<SessionCookie> cookies) {
      try {
        var manager = this.Vista.CoreWebView2.CookieManager;
        foreach (var stored in cookies) {
          var cookie = manager.CreateCookie(stored.Nome, stored.Valore, stored.Dominio, stored.Percorso);
          cookie.IsSecure = stored.Sicuro;
          cookie.IsHttpOnly = stored.SoloHttp;
          if (!stored.Sessione && stored.Scadenza > 0) cookie.Expires = DateTime.UnixEpoch.AddSeconds(stored.Scadenza).ToLocalTime();
          manager.AddOrUpdateCookie(cookie);
        }
        // Sets InizioCns when any cookie domain contains Texts.nU(); nothing here sets it back to
        // false.
        if (cookies.Any(cookie => cookie.Dominio.Contains(Texts.nU()))) this.InizioCns = true;
        return true;
      } catch {
        DeleteSessionFiles();
        return false;
      }
    }

    public bool InizioCns { get; private set; }

    /// <summary>
    /// Each delete has its own try, so a failure on one file does not keep the other. The shared
    /// file is not touched.
    /// </summary>
    public static void DeleteSessionFiles() {
      try { if (File.Exists(FileSessione)) File.Delete(FileSessione); } catch { }
      try { if (File.Exists(FileIdentita)) File.Delete(FileIdentita); } catch { }
    }

    /// <summary>
    /// Property names become the JSON keys in the saved files, so renaming them stops older files
    /// from deserialising correctly.
    /// </summary>
    private sealed record SessionCookie(string Nome, string Valore, string Dominio, string Percorso, bool Sicuro, bool SoloHttp, bool Sessione, double Scadenza);

    private sealed record SharedSessionData(string Cf, List<SessionCookie> Cookie);

    /// <summary>
    /// P/Invoke wrappers that read and write the key-provider-info property on a certificate
    /// context handle.
    /// </summary>
    private static class NativeCertProperties {
      public const string ProviderName = "Bit4id Key Storage Provider";

      /// <summary>
      /// The property id for key provider information on a Windows certificate context.
      /// </summary>
      private const uint KeyProvInfoPropId = 2u;

      [DllImport("crypt32.dll", EntryPoint = "CertGetCertificateContextProperty", SetLastError = true)]
      private static extern bool GetProperty(nint context, uint propertyId, nint data, ref uint size);

      [DllImport("crypt32.dll", EntryPoint = "CertSetCertificateContextProperty", SetLastError = true)]
      private static extern bool SetProperty(nint context, uint propertyId, uint flags, nint data);

      /// <summary>
      /// Uses the two-call pattern: first ask for the size with a null buffer, then fill an
      /// allocated buffer. The strings are copied into managed memory before the buffer is freed. A
      /// failure or zero size returns null.
      /// </summary>
      public static (string, string)? ReadKeyProvInfo(nint context) {
        uint size = 0u;
        if (!GetProperty(context, KeyProvInfoPropId, IntPtr.Zero, ref size) || size == 0u) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try {
          if (!GetProperty(context, KeyProvInfoPropId, buffer, ref size)) return null;
          var info = Marshal.PtrToStructure<KeyProvInfo>(buffer);
          return (info.ContainerName ?? Texts.E(), info.KeyProviderName ?? Texts.E());
        } finally {
          Marshal.FreeHGlobal(buffer);
        }
      }

      /// <summary>
      /// Only the container and provider names are set; the numeric fields stay zero.
      /// StructureToPtr allocates native copies of the strings, so DestroyStructure must run before
      /// FreeHGlobal to release them.
      /// </summary>
      public static void WriteKeyProvInfo(nint context, string containerName) {
        var info = new KeyProvInfo { ContainerName = containerName, KeyProviderName = Texts.fZ() };
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<KeyProvInfo>());
        try {
          Marshal.StructureToPtr(info, buffer, false);
          SetProperty(context, KeyProvInfoPropId, 0u, buffer);
        } finally {
          Marshal.DestroyStructure<KeyProvInfo>(buffer);
          Marshal.FreeHGlobal(buffer);
        }
      }

      /// <summary>
      /// Sequential layout with Unicode strings. The field order and types must match the native
      /// structure, or reads and writes go to the wrong offsets.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct KeyProvInfo {
        public string? ContainerName;
        public string? KeyProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ProviderParamCount;
        public nint ProviderParams;
        public uint KeySpec;
      }
    }
}
