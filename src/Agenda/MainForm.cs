/*
 * Builds and runs the operator's main window. The constructor creates the header buttons, four tab
 * pages (cases, hearings, portal and settings), a status strip and, when needed, a licence or
 * subscription notice, and joins each view event, button and timer to a handler. ApplyAccessMode
 * switches between full access, with every tab, and a reduced mode that keeps only the portal tab.
 * On the portal tab, SetPanelMode shows either the summary of portal buttons or the banner panel
 * that hosts the web session. SetSessionState opens a session with a ten-minute window and starts
 * the three-second message timer, whose tick calls UpdateAsync. Once the user is enabled,
 * OnNavigationStarting blocks addresses that IsAllowedUrl rejects.
 */
using System.Diagnostics;
using App.Resources;
using PttStile;

namespace Agenda;

/// <summary>Finestra principale dell'applicazione operatore.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Public read of isUserEnabled with a private setter; ShowPageData uses it to pick the success
    /// or the danger message, and OnNavigationStarting uses it to decide whether to filter
    /// navigation.
    /// </summary>
    public bool UtenteAbilitato { get => isUserEnabled; private set => isUserEnabled = value; }

    /// <summary>
    /// Supplies the holder's name, CodiceFiscale, trial flag, expiry date and remaining days to the
    /// title, the notices and the licence banner.
    /// </summary>
    private readonly LicenseResult License;
    /// <summary>
    /// Owns the web view (Vista) placed in the banner panel, and clears identity, opens, navigates
    /// and pings the portal session.
    /// </summary>
    private readonly WebSessionManager SessionController = new();
    /// <summary>
    /// Spring makes this label take all free width in the strip, which pushes the progress bar,
    /// signal and footer labels to the right.
    /// </summary>
    private readonly ToolStripStatusLabel StatusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Shown in the danger colour; the constructor sets its signal glyph image.
    /// </summary>
    private readonly ToolStripStatusLabel SignalLabel = new()
    {
        Text = Resources2.Texts.bu(),
        ForeColor = Theme.DangerText,
        Margin = new Padding(12, 0, 16, 0),
        ImageScaling = ToolStripItemImageScaling.None,
    };
    /// <summary>
    /// Docked at the top of the session page; ShowPageData sets its text and colours.
    /// </summary>
    private readonly Label MessageLabel = new()
    {
        AutoSize = false,
        Height = 40,
        Padding = new Padding(12, 0, 12, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        Dock = DockStyle.Top,
    };
    /// <summary>
    /// Ticks every 3 seconds once SetSessionState starts it; each tick calls UpdateAsync(true).
    /// </summary>
    private readonly System.Windows.Forms.Timer MessageTimer = new() { Interval = 3000 };
    private readonly LoadingBarHost ProgressIndicator = new() { Visible = false, Width = 260 };
    /// <summary>
    /// Shows the case count given by OnCountChanged; the reduced mode clears it.
    /// </summary>
    private readonly ToolStripStatusLabel FooterLabel = new() { Font = Theme.CreateFallbackFont(9.5f) };
    private readonly CaseBrowserControl CaseBrowser = new();
    private readonly ScheduleView RecordsView = new();
    private readonly DeadlineSyncPanel CalendarView = new();
    private readonly GoogleCalendarClient SyncService = new();
    /// <summary>
    /// Assigned once in the constructor; ApplyAccessMode and SetBusy toggle them.
    /// </summary>
    private readonly GlyphButton UpdateButton, DocumentButton, DocumentsButton;
    private bool IsPendingRefresh;

    /// <summary>
    /// Its pages are cleared and filled again by ApplyAccessMode each time the access mode changes.
    /// </summary>
    private readonly TabControl MainTabs = new() { Dock = DockStyle.Fill };
    private string DefaultText = Resources2.Texts.E();
    private TabPage PortalTab = null!;
    private TabPage HomeTab = null!;
    /// <summary>
    /// OnCancelClicked cancels it; when no load is running it is null and the click does nothing.
    /// </summary>
    private CancellationTokenSource? LoadCancellation;
    /// <summary>
    /// SetSessionState sets this to ten minutes after the session opens.
    /// </summary>
    private DateTime SessionExpiresAt;
    private bool IsSessionOpen;
    private bool isUserEnabled;
    private bool IsConfigured;
    private string ContactText = Resources2.Texts.E();
    private string GreetingText = Resources2.Texts.bV();
    private readonly DepositClient? Subscription;
    /// <summary>
    /// 21,600,000 ms is six hours; each tick runs RunStartupAsync. The constructor starts it only
    /// outside offline mode.
    /// </summary>
    private readonly System.Windows.Forms.Timer DailyCheckTimer = new() { Interval = 21600000 };

    private TabPage RecordsTab = null!;

    private TabPage CalendarTab = null!;
    private readonly TabStrip TabIconBar = new();
    /// <summary>
    /// Assigned once in the constructor and placed in the header; ApplyAccessMode shows or hides
    /// them.
    /// </summary>
    private readonly GlyphButton FolderButton, KeyButton, SettingsButton, SaveButton;
    /// <summary>
    /// Starts true. The early return in ApplyAccessMode also needs at least one tab page, so the
    /// first call still builds the tabs even when it passes true.
    /// </summary>
    private bool IsFullAccess = true;
    private bool CanSave;
    private readonly ToolTip HintTooltip = new();
    /// <summary>
    /// Static and read in the constructor: when true, the window is not maximised, ApplyAccessMode
    /// gets true, the cases tab is selected and the six-hour timer is not started.
    /// </summary>
    public static bool IsOfflineMode;
    /// <summary>
    /// 300,000 ms is five minutes; each tick pings the portal session.
    /// </summary>
    private readonly System.Windows.Forms.Timer IdleTimer = new() { Interval = 300000 };
    /// <summary>
    /// Holds the portal buttons; it fills the portal tab together with BannerPanel, and
    /// SetPanelMode shows only one of the two.
    /// </summary>
    private readonly Panel SummaryPanel = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly Panel BannerPanel = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    /// <summary>
    /// Placed after the portal buttons; RefreshLicenseBanner sets its text.
    /// </summary>
    private readonly LicenseBanner LicenseBanner = new();
    private GlyphButton CasaButton = null!;
    private GlyphButton CartaButton = null!;
    private bool IsBannerShown;
    private string BannerKey = Resources2.Texts.bv();
    private DateTime LastRefresh;
    /// <summary>
    /// Covers the session view when SetBannerVisible(true) brings it to the front.
    /// </summary>
    private readonly Label ExpiryLabel = new()
    {
        Dock = DockStyle.Fill,
        Visible = false,
        BackColor = Theme.Background,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = Resources2.Texts.bW(),
    };
    /// <summary>
    /// 20 seconds; its tick goes to the layout helper built in BuildNavigationTab.
    /// </summary>
    private readonly System.Windows.Forms.Timer BannerTimer = new() { Interval = 20000 };
    private bool IsBusy;
    private string StatusText = Resources2.Texts.E();
    private bool IsLoadingPage;
    private bool IsSyncing;
    private List<CaseSummary> LoadedCourts = null!;
    private readonly Dictionary<string, (DateTime Quando, List<Document> Tentativi)> PageCacheByKey = [];
    private bool HasPendingPage;

    public MainForm(LicenseResult licenza, DepositClient? abbonamento = null)
    {
        // License and Subscription are stored first, because RefreshLicenseBanner, called while
        // the portal tab is built below, reads both.
        License = licenza;
        Subscription = abbonamento;
        // Requests for the user's acceptance are answered by this window's confirm dialog, which
        // returns true only when the user accepts.
        AcceptanceGate.ChiediAccettazione = ConfirmTextDialog;
        var dati = licenza.Dati;
        Text = Resources2.Texts.bw() + dati.Nome + Resources2.Texts.bX() + dati.CodiceFiscale + Resources2.Texts.bx();
        Theme.ApplyFormStyle(this);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // Outside offline mode the window opens maximised; the 1440×900 size above applies
        // otherwise.
        if (!IsOfflineMode) WindowState = FormWindowState.Maximized;
        var nav = new HeaderBar { Text = Resources2.Texts.bY() + dati.Nome.ToUpper() };
        UpdateButton = CreateButton(Resources2.Texts.by(), PttStile.Glifo.Aggiorna, OnUpdateClickAsync);
        DocumentButton = CreateButton(Resources2.Texts.bZ(), PttStile.Glifo.Documento, OnDocumentClickAsync);
        DocumentsButton = CreateButton(Resources2.Texts.bz(), PttStile.Glifo.Documenti, OnDocumentsClickAsync);
        FolderButton = CreateButton(Resources2.Texts.CA(), PttStile.Glifo.Cartella, OnFolderClicked);
        SaveButton = CreateButton(Resources2.Texts.Ca(), PttStile.Glifo.Salva, OnSaveClicked);
        KeyButton = CreateButton(Resources2.Texts.CB(), PttStile.Glifo.Chiave, OnShowPortalTabClicked);
        SettingsButton = CreateButton(Resources2.Texts.Cb(), PttStile.Glifo.Impostazioni, OnShowCalendarTabClicked);
        // The header buttons are created before the tabs, because ApplyAccessMode below enables
        // and hides these same seven buttons.
        nav.ButtonPanel.Controls.AddRange([UpdateButton, DocumentButton, DocumentsButton, FolderButton, SaveButton, KeyButton, SettingsButton]);
        HomeTab = CreateTabPage(Resources2.Texts.CC(), CaseBrowser);
        RecordsTab = CreateTabPage(Resources2.Texts.Cc(), RecordsView);
        // Built before ApplyAccessMode, which adds these four pages to MainTabs.
        PortalTab = BuildNavigationTab();
        CalendarTab = CreateTabPage(Resources2.Texts.CD(), CalendarView);
        // Each call puts its panel at the top, so the profiles panel, added second, ends up above
        // the licence panel, assuming AddControlAtTop places each new control above the earlier
        // ones.
        CalendarView.AddControlAtTop(BuildLicencePanel());
        CalendarView.AddControlAtTop(BuildActivationPanel());
        // Passed as a delegate, so the calendar view reads the current list of cases each time it
        // needs it.
        CalendarView.Fascicoli = GetDossiers;
        CalendarView.CollegaGoogleRichiesto += OnConnectGoogleAsync;
        CalendarView.ScegliCalendarioRichiesto += OnChooseCalendarAsync;
        CalendarView.SincronizzaRichiesto += OnSyncCalendarAsync;
        RecordsView.EsportaRichiesto += OnExportClicked;
        CaseBrowser.EsportaRichiesto += OnCasesExportClicked;
        CaseBrowser.AggiornaCorteRichiesto += OnUpdateCourtAsync;
        CaseBrowser.InterrompiRichiesto += OnCancelClicked;
        CaseBrowser.DocumentoDaEventoRichiesto += OnEventDocumentAsync;
        CaseBrowser.ScaricaFascicoloRichiesto += OnDownloadDossierAsync;
        CaseBrowser.CartellaRichiesta += OnFolderRequested;
        RecordsView.SincronizzaRichiesto += OnSyncCalendarRequested;
        CaseBrowser.ConteggioCambiato += OnCountChanged;
        RecordsView.FascicoloRichiesto += OnCaseRequested;
        // Online, IsOfflineMode is false, so only the portal tab is added; in offline mode all
        // four tabs are added.
        ApplyAccessMode(IsOfflineMode);

        var status = new StatusStrip();
        StatusStripStyling.StyleStatusStrip(status);
        SignalLabel.Image = GlyphPainter.CreateGlyphBitmap(PttStile.Glifo.Segnale, 18, Theme.DangerText);
        status.Items.Add(StatusLabel);
        status.Items.Add(ProgressIndicator);
        status.Items.Add(SignalLabel);
        status.Items.Add(FooterLabel);

        // WinForms docks controls from the last added to the first, so the status strip and the
        // header take their edges before the notice, and MainTabs, added first and set to Fill,
        // gets the space left.
        Controls.Add(MainTabs);
        Controls.Add(TabIconBar);
        Controls.Add(CaseBrowser.LayoutPanel);
        // With a subscription, a trial always gets a notice with the parsed status message;
        // otherwise a notice is added only when that message differs from one fixed text.
        if (Subscription != null)
        {
            var esito = DepositClient.ParseStatus(Subscription.UltimoStato);
            if (dati.Prova)
                Controls.Add(CreateCaptionLabel(esito.Messaggio + Resources2.Texts.Cd()));
            else if (esito.Messaggio != Resources2.Texts.CE())
                Controls.Add(CreateCaptionLabel(esito.Messaggio + Resources2.Texts.Ce()));
        }
        else if (dati.Prova)
            Controls.Add(CreateCaptionLabel(Resources2.Texts.CF() + licenza.GiorniResidui + Resources2.Texts.Cf() + dati.DataScadenza.ToString(Resources2.Texts.CG()) + Resources2.Texts.Cg() + Resources2.Texts.CH() + Resources2.Texts.Ch() + Resources2.Texts.BT() + Resources2.Texts.CI()));
        else if (licenza.GiorniResidui <= 30)
            Controls.Add(CreateCaptionLabel(Resources2.Texts.Ci() + dati.DataScadenza.ToString(Resources2.Texts.CG()) + Resources2.Texts.CJ() + Resources2.Texts.Ch() + Resources2.Texts.Cj()));
        // Added after any notice, so the header docks above it at the very top.
        Controls.Add(nav);
        Controls.Add(status);
        // Online this is the portal tab, the only page ApplyAccessMode added; offline it is the
        // cases tab.
        MainTabs.SelectedTab = IsOfflineMode ? HomeTab : PortalTab;
        MessageTimer.Tick += OnMessageTimerTickAsync;
        IdleTimer.Tick += OnIdleTimerTickAsync;
        // Start-up work waits until the window is first shown, via InitializeAsync.
        Shown += OnShownAsync;
        DailyCheckTimer.Tick += OnDailyCheckTimerTickAsync;
        if (!IsOfflineMode) DailyCheckTimer.Start();
    }

    /// <summary>
    /// Nothing happens when the mode is unchanged and the tabs are already built. Full access adds
    /// all four tabs and reloads the views; the reduced mode keeps only the portal tab and empties
    /// cases, hearings and the footer.
    /// </summary>
    private void ApplyAccessMode(bool accessoCompleto)
    {
        if (accessoCompleto == IsFullAccess && MainTabs.TabPages.Count > 0) return;
        IsFullAccess = accessoCompleto;
        MainTabs.TabPages.Clear();
        if (accessoCompleto)
        {
            MainTabs.TabPages.AddRange([HomeTab, RecordsTab, PortalTab, CalendarTab]);
            // The icon strip gets one glyph per page in the same order as the pages above.
            TabIconBar.MaxTabs = 2;
            TabIconBar.Attach(MainTabs, new[] { PttStile.Glifo.Cartella, PttStile.Glifo.Calendario, PttStile.Glifo.Chiave, PttStile.Glifo.Impostazioni });
            RefreshView();
            CalendarView.RefreshStatus();
        }
        else
        {
            MainTabs.TabPages.Add(PortalTab);
            TabIconBar.MaxTabs = 1;
            TabIconBar.Attach(MainTabs, new[] { PttStile.Glifo.Chiave });
            // In the reduced mode the lists are emptied and not just hidden.
            CaseBrowser.ClearCases();
            RecordsView.SetItems([]);
            FooterLabel.Text = Resources2.Texts.E();
            StatusLabel.Text = Resources2.Texts.CK();
        }
        CaseBrowser.LayoutPanel.Visible = accessoCompleto;
        foreach (var x in new[] { UpdateButton, DocumentButton, DocumentsButton, FolderButton, SaveButton, KeyButton, SettingsButton })
            { x.Enabled = accessoCompleto; x.Visible = accessoCompleto; }
        // The loop enabled the save button too; here it stays enabled only when CanSave also
        // holds.
        SaveButton.Enabled = accessoCompleto && CanSave;
    }

    private static TabPage CreateTabPage(string titolo, Control contenuto)
    {
        var pagina = new TabPage(titolo) { BackColor = Theme.Background, Padding = new Padding(10, 8, 10, 6) };
        pagina.Controls.Add(contenuto);
        return pagina;
    }

    /// <summary>
    /// Only the three header buttons that start a load are disabled; the folder, save, key and
    /// settings buttons keep their state.
    /// </summary>
    private void SetBusy(bool occupato)
    {
        CaseBrowser.UpdateInterruptButtons(occupato);
        UpdateButton.Enabled = !occupato;
        DocumentButton.Enabled = !occupato;
        DocumentsButton.Enabled = !occupato;
    }

    /// <summary>
    /// Text file under ProfileStore.CartellaBase that holds the path of a deposit file chosen
    /// earlier.
    /// </summary>
    private static string FilePercorsoDeposito { get => Path.Combine(ProfileStore.CartellaBase, Resources2.Texts.Ck()); }

    /// <summary>
    /// Returns the first existing path from this list, in order: the remembered path, the
    /// application folder, two places under local application data and one under Program Files.
    /// Failing that, it asks the user; cancelling returns null.
    /// </summary>
    private string? LocateDepositFile()
    {
        var percorsi = new List<string>();
        // A missing or unreadable remembered path is skipped silently, and the fixed locations are
        // still tried.
        try { if (File.Exists(FilePercorsoDeposito)) percorsi.Add(File.ReadAllText(FilePercorsoDeposito).Trim()); } catch { }
        percorsi.Add(Path.Combine(AppContext.BaseDirectory, Resources2.Texts.CL()));
        percorsi.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources2.Texts.Cl(), Resources2.Texts.Ca(), Resources2.Texts.CL()));
        percorsi.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Resources2.Texts.Ca(), Resources2.Texts.CL()));
        percorsi.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources2.Texts.Cl(), Resources2.Texts.CM(), Resources2.Texts.CL()));
        var trovato = percorsi.FirstOrDefault(File.Exists);
        if (trovato != null) return trovato;

        MessageBox.Show(this, Resources2.Texts.Cm(), Text);
        using var ofd = new OpenFileDialog { Filter = Resources2.Texts.CN(), Title = Resources2.Texts.Cn() };
        if (ofd.ShowDialog(this) != DialogResult.OK) return null;
        // The chosen path is remembered for next time; if it cannot be written, it is still
        // returned for this call.
        try { Directory.CreateDirectory(ProfileStore.CartellaBase); File.WriteAllText(FilePercorsoDeposito, ofd.FileName); } catch { }
        return ofd.FileName;
    }

    private void OpenClientFolder(bool scegli)
    {
        // With no selected case this does nothing.
        var sel = CaseBrowser.GetSelectedCase(); if (sel == null) return;
        string? percorso = FolderPicker.ChooseClientFolder(this, sel, AgendaSettings.Load(), false, scegli);
        // The list filter is refreshed even when no folder was chosen, since the picker may have
        // changed the stored settings.
        CaseBrowser.RefreshFilter();
        if (percorso != null)
            Process.Start(new ProcessStartInfo(Resources2.Texts.CO(), Resources2.Texts.Co() + percorso + Resources2.Texts.Co()) { UseShellExecute = true });
    }

    /// <summary>
    /// True shows the button summary and refreshes the licence banner; false shows the session
    /// banner panel.
    /// </summary>
    private void SetPanelMode(bool mostraPulsanti)
    {
        SummaryPanel.Visible = mostraPulsanti; BannerPanel.Visible = !mostraPulsanti;
        if (mostraPulsanti) RefreshLicenseBanner();
    }

    /// <summary>
    /// Builds the portal tab from two panels that fill it: the summary of portal buttons, with the
    /// licence banner, and the session panel, made of a bar of commands above the web view, the
    /// expiry label and the message label.
    /// </summary>
    private TabPage BuildNavigationTab()
    {
        var pagina = new TabPage(Resources2.Texts.CP()) { BackColor = Theme.Background, Padding = new Padding(10, 8, 10, 6) };

        var flussoPulsanti = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Background };
        var layout = new LayoutHelper { Owner = this, Panel = flussoPulsanti };
        // Each portal button opens its address through SetSessionState, which shows the page and
        // starts the ten-minute session window.
        foreach (string chiave in TabKeys) { string etichetta = WebSessionManager.LabelMap[chiave]; var pulsante = new PortalButton(Resources2.Texts.Cp() + chiave, LoadResourceImage(chiave), chiave == Resources2.Texts.CQ() ? PttStile.Glifo.TiTrovo : PttStile.Glifo.Pulsante); pulsante.Click += new PortalButtonHandler { Key = chiave, Address = etichetta, Layout = layout }.OnClick; flussoPulsanti.Controls.Add(pulsante); }
        // The licence banner follows the last portal button in the same vertical flow.
        flussoPulsanti.Controls.Add(LicenseBanner);
        SummaryPanel.Controls.Add(flussoPulsanti);
        // Centres the buttons in the panel (LayoutHelper.CenterPanel).
        SummaryPanel.Resize += layout.OnSummaryPanelResize;
        // The panel is centred again both when the summary panel resizes and when the flow's own
        // size changes.
        flussoPulsanti.SizeChanged += layout.OnPanelSizeChanged;
        RefreshLicenseBanner();

        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 6),
            BackColor = Theme.Background,
        };
        // Kept in fields, because SetSessionState shows the card button only for a card session.
        CasaButton = CreateButton(Resources2.Texts.Cq(), PttStile.Glifo.Casa, layout.OnShowPanelClicked);
        CartaButton = CreateButton(Resources2.Texts.CR(), PttStile.Glifo.Carta, layout.OnSessionCommandClicked);
        barra.Controls.Add(CasaButton);
        barra.Controls.Add(CartaButton);
        barra.Controls.Add(CreateButton(Resources2.Texts.Cr(), PttStile.Glifo.Esci, layout.OnSignOutClicked));
        MessageLabel.Font = Theme.CreateFallbackFont(10);
        // Until a page is read, the message label shows the licence holder with neutral colours.
        ShowPageData(null);

        var pagina2 = new TitledPanel { Dock = DockStyle.Fill };
        // The expiry label fills the page and stays hidden until SetBannerVisible brings it in
        // front of the web view.
        ExpiryLabel.Font = Theme.CreateFallbackFont(12); ExpiryLabel.ForeColor = Theme.PrimaryDark; pagina2.Controls.Add(ExpiryLabel); pagina2.Controls.Add(SessionController.Vista); pagina2.Controls.Add(MessageLabel);
        // Both panels fill the page; SetPanelMode(true) below leaves the summary visible at the
        // start.
        BannerTimer.Tick += layout.OnBannerTimerTick; BannerPanel.Controls.Add(pagina2); BannerPanel.Controls.Add(barra); pagina.Controls.Add(BannerPanel); pagina.Controls.Add(SummaryPanel);
        SetPanelMode(true);
        return pagina;
    }

    /// <summary>
    /// Only two key names map to an embedded resource; any other name, or a resource that is not
    /// found, gives null and the button has no image.
    /// </summary>
    private static Image? LoadResourceImage(string name)
    {
        string? res = name == Resources2.Texts.CS() ? Resources2.Texts.CT() : name == Resources2.Texts.Cs() ? Resources2.Texts.Ct() : null;
        if (res == null) return null;
        using var ds = typeof(MainForm).Assembly.GetManifestResourceStream(res);
        // GDI+ needs the source stream alive for the lifetime of an image made by FromStream.
        // Because the stream is disposed by the using, the image is copied into a separate Bitmap
        // first, and the image read from the stream is disposed after the copy.
        if (ds == null) return null;
        using var origine = System.Drawing.Image.FromStream(ds);
        return new System.Drawing.Bitmap(origine);
    }

    private void SetBannerVisible(bool visibile)
    {
        // The timer is stopped first, so every showing starts a full 20 seconds again and hiding
        // leaves no tick pending.
        BannerTimer.Stop(); ExpiryLabel.Visible = visibile;
        if (visibile) { ExpiryLabel.BringToFront(); BannerTimer.Start(); }
    }

    /// <summary>
    /// An address passes only when it parses as absolute, its host equals one of two texts, its
    /// path starts with one of two prefixes and does not contain a third text; prefix and contains
    /// checks ignore case.
    /// </summary>
    private static bool IsAllowedUrl(string url)
    {
        Uri? uri;
        bool ok = Uri.TryCreate(url, UriKind.Absolute, out uri);
        // The host is compared exactly, case included, unlike the path checks below.
        if (ok) { string h = uri!.Host; ok = h == Resources2.Texts.CU() || h == Resources2.Texts.Cu(); }
        if (ok)
        {
            string p = uri!.AbsolutePath;
            if ((p.StartsWith(Resources2.Texts.CV(), StringComparison.OrdinalIgnoreCase) || p.StartsWith(Resources2.Texts.Cv(), StringComparison.OrdinalIgnoreCase))
                && !p.Contains(Resources2.Texts.CW(), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// With a subscription, a trial shows the remaining days; otherwise the text is a fixed one
    /// when the status allows use, or the status message. Without one, a trial shows expiry and
    /// days, and any other licence shows its expiry date.
    /// </summary>
    private void RefreshLicenseBanner()
    {
        var dati = License.Dati;
        string detenzione;
        if (Subscription != null)
        {
            var esito = DepositClient.ParseStatus(Subscription.UltimoStato);
            detenzione = dati.Prova ? Resources2.Texts.CX() + License.GiorniResidui + Resources2.Texts.Cx() : (esito.Consentito ? Resources2.Texts.Cw() : esito.Messaggio);
        }
        else
        {
            // An expiry year of 2099 or later shows the fixed text instead of a date; for example,
            // 2098-12-31 is shown as a date.
            detenzione = dati.Prova ? Resources2.Texts.CZ() + dati.DataScadenza.ToString(Resources2.Texts.CG()) + Resources2.Texts.bX() + License.GiorniResidui + Resources2.Texts.Cz() : (dati.DataScadenza.Year < 2099 ? Resources2.Texts.CY() + dati.DataScadenza.ToString(Resources2.Texts.CG()) : Resources2.Texts.Cy()); // chiave perpetua
        }
        LicenseBanner.ShowStatus(License.Valida, detenzione, dati.Nome + Resources2.Texts.cA() + dati.CodiceFiscale);
    }

    /// <summary>
    /// A card session first resets the key providers for the holder's CodiceFiscale; on error it
    /// shows a warning and returns before any state changes. Both kinds of session then switch to
    /// the web panel and set the ten-minute window.
    /// </summary>
    private void SetSessionState(string indirizzo, bool conCarta)
    {
        if (conCarta)
        {
            // When the licence data is null, the empty text is passed instead of a code.
            string? errore = WebSessionManager.ResetKeyProviders(License.Dati?.CodiceFiscale ?? Resources2.Texts.E());
            if (errore != null)
            {
                MessageBox.Show(this, errore, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        CartaButton.Visible = conCarta;
        IsBusy = false;
        IsLoadingPage = conCarta;
        SetPanelMode(false);
        // The earlier identity is cleared before the new address opens, so the message timer
        // cannot read the previous user.
        SessionController.ClearIdentity();
        // The task is not awaited, so the expiry and the timer below are set while the page is
        // still opening.
        if (conCarta) SessionController.ClearCookiesAndOpenAsync(indirizzo);
        else SessionController.NavigateOrDefer(indirizzo);
        SessionExpiresAt = DateTime.Now.AddMinutes(10);
        IsSessionOpen = true;
        MessageTimer.Start();
        StatusLabel.Text = Resources2.Texts.ca();
    }

    /// <summary>
    /// Null shows the neutral holder message. Otherwise the user whose name matches the holder is
    /// taken from the page text, and an enabled user gets the success message, anyone else the
    /// danger one.
    /// </summary>
    private void ShowPageData(IdentityResult? pagina)
    {
        var dati = License.Dati;
        if (pagina is null)
        {
            MessageLabel.Text = Resources2.Texts.cB() + dati.Nome + Resources2.Texts.bX() + dati.CodiceFiscale + Resources2.Texts.cb();
            MessageLabel.BackColor = Color.White;
            MessageLabel.ForeColor = Theme.TextMuted;
            return;
        }
        var coppie = NameMatcher.ParseNamePairs(pagina.TestoPagina);
        var (nome, ruolo) = NameMatcher.FindMatchingUser(dati.Nome, coppie);
        // An empty name gives a fixed text; a non-empty role is added after the name between the
        // given texts, and an empty role adds nothing.
        string utente = nome == Resources2.Texts.E() ? Resources2.Texts.cC() : nome + (ruolo != Resources2.Texts.E() ? Resources2.Texts.bX() + ruolo + Resources2.Texts.bx() : Resources2.Texts.E());
        StatusLabel.Text = Resources2.Texts.cc() + utente;
        if (UtenteAbilitato)
        {
            MessageLabel.Text = Resources2.Texts.cc() + utente + Resources2.Texts.cD() + ContactText + Resources2.Texts.cd();
            MessageLabel.BackColor = Theme.SuccessBackground;
            MessageLabel.ForeColor = Theme.SuccessText;
            return;
        }
        MessageLabel.Text = Resources2.Texts.cE() + GreetingText + Resources2.Texts.ce() + dati.Nome + Resources2.Texts.cF() + dati.CodiceFiscale + Resources2.Texts.cf() + Resources2.Texts.cG();
        MessageLabel.BackColor = Theme.DangerBackground;
        MessageLabel.ForeColor = Theme.DangerText;
    }

    /// <summary>
    /// Set with GreetingText by the code comparison in UpdateAsync: true when the user signed in on
    /// the portal is the licence holder.
    /// </summary>
    private bool age;

    /// <summary>The portal buttons of the navigation tab, one for each address of the label map.</summary>
    private static IEnumerable<string> TabKeys => WebSessionManager.LabelMap.Keys;

    private static GlyphButton CreateButton(string testo, Glifo glifo, EventHandler clic)
    {
        var pulsante = new GlyphButton(testo, glifo);
        // Every header and bar button is built here, with its click handler attached.
        pulsante.Click += clic;
        return pulsante;
    }

    /// <summary>The licence or subscription notice shown as a strip above the tabs.</summary>
    private static Label CreateCaptionLabel(string testo) => new()
    {
        Text = testo,
        AutoSize = false,
        Height = 32,
        Dock = DockStyle.Top,
        Padding = new Padding(12, 0, 12, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Theme.WarningBackground,
        ForeColor = Theme.WarningText,
        Font = Theme.CreateFallbackFont(9.5f),
    };

    /// <summary>
    /// Licence section of the settings tab: the holder, the licence file to load and, with a
    /// subscription, the account's commands.
    /// </summary>
    private Control BuildLicencePanel()
    {
        // The section header and button labels are literal Italian text, unlike the resource texts
        // used elsewhere.
        var sezione = new SectionPanel("Licenza", Glifo.Licenza);
        sezione.Body.Controls.Add(new Label { AutoSize = true, Text = License.Dati.Nome + Resources2.Texts.cA() + License.Dati.CodiceFiscale });
        var riga = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        riga.Controls.Add(CreateButton("Carica il file di licenza…", Glifo.Licenza, OnBrowseClick));
        // The account commands appear only with a subscription; the licence file button is always
        // there.
        if (Subscription != null)
            riga.Controls.AddRange([
                CreateButton("Cambia password", Glifo.Chiave, OnChangePasswordClick),
                CreateButton("Dati dell'abbonamento", Glifo.Impostazioni, OnSettingsAsync),
                CreateButton("Gestisci l'abbonamento", Glifo.Documento, OnOpenSubscriptionAsync),
                CreateButton("Rinnova", Glifo.Documenti, OnDownloadTextAsync),
                CreateButton("Esci dall'account", Glifo.Esci, OnExitClick)]);
        sezione.Body.Controls.Add(riga);
        return sezione;
    }

    /// <summary>Profiles section of the settings tab: the stored profiles and the commands that switch, leave or delete one.</summary>
    private Control BuildActivationPanel()
    {
        var sezione = new SectionPanel("Profili", Glifo.Chiave);
        // The handler keeps the list, so its activate, temporary and delete commands act on the
        // selected row.
        var profili = new ListEntriesHandler { Owner = this, Entries = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Size = new Size(760, 130) } };
        profili.Entries.Columns.Add("Nome", 300);
        profili.Entries.Columns.Add("Codice fiscale", 180);
        profili.Entries.Columns.Add("Stato", 260);
        // The list is filled once, while the settings tab is built.
        profili.Populate();
        var riga = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        riga.Controls.AddRange([
            CreateButton("Usa questo profilo", Glifo.Verifica, profili.OnActivate),
            CreateButton("Senza profilo", Glifo.Chiave, profili.OnUseTemporary),
            CreateButton("Elimina", Glifo.Stop, profili.OnDelete)]);
        sezione.Body.Controls.Add(profili.Entries);
        sezione.Body.Controls.Add(riga);
        return sezione;
    }

    private IEnumerable<CaseFile> GetDossiers() => CaseBrowser.Fascicoli;

    /// <summary>Shows the stored cases and their hearings.</summary>
    private void RefreshView()
    {
        // The cases are reloaded first, so the hearings view gets the fresh list.
        CaseBrowser.ReloadCases();
        RecordsView.SetItems(CaseBrowser.Fascicoli);
    }

    /// <summary>
    /// A text in a window of its own: closed with OK, or, to confirm, accepted or refused; true
    /// when accepted.
    /// </summary>
    private bool ShowTextDialog(string titolo, string testo, bool conferma = false)
    {
        // Disposed by the using once ShowDialog returns.
        using var finestra = new Form { Text = titolo, Size = new Size(760, 560), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
        Theme.ApplyFormStyle(finestra);
        var casella = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Text = testo };
        var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new GlyphButton(conferma ? "Accetto" : "Chiudi", Glifo.Letto) { IsPrimary = true, DialogResult = DialogResult.OK };
        var annulla = new GlyphButton(Resources2.Texts.aa(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel, Visible = conferma };
        pulsanti.Controls.AddRange([ok, annulla]);
        finestra.Controls.Add(casella);
        finestra.Controls.Add(pulsanti);
        finestra.AcceptButton = ok;
        // Without confirmation, Esc ends the dialog with OK, so it returns true; with
        // confirmation, Esc cancels and the result is false.
        finestra.CancelButton = conferma ? annulla : ok;
        return finestra.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// The form that is used to ask for acceptance, always with both buttons shown.
    /// </summary>
    private bool ConfirmTextDialog(string titolo, string testo) => ShowTextDialog(titolo, testo, true);

    /// <summary>Writes the hearings of the stored cases, with their deadlines, to an iCalendar file.</summary>
    private void ExportCalendar()
    {
        using var dialogo = new SaveFileDialog { Title = "Esporta le udienze", Filter = "Calendario (*.ics)|*.ics", FileName = "udienze.ics" };
        // Cancelling the save dialog writes nothing and leaves the status unchanged.
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        // Builds the calendar from the current cases and stored settings, and returns the number
        // of hearings included for the status message.
        var (calendario, udienze) = CalendarExporter.BuildCalendar(CaseBrowser.Fascicoli, AgendaSettings.Load());
        CalendarExporter.SaveFile(dialogo.FileName, calendario);
        StatusLabel.Text = "Udienze esportate: " + udienze + " in " + dialogo.FileName;
    }

    /// <summary>Checks run at the start and every six hours: the right to file, then a new version.</summary>
    private async Task RunStartupAsync()
    {
        // Awaited one after the other, so the update check starts only after the save button
        // tooltip is refreshed.
        await RefreshSaveButtonTooltipAsync();
        await CheckForUpdatesAsync();
    }

    /// <summary>
    /// A new selection handler is made for each call; none is kept between calls.
    /// </summary>
    private string? ChooseDownloadFolder(IWin32Window proprietario, bool chiedi, CaseFile fascicolo, AgendaSettings impostazioni) =>
        new ItemSelectionHandler { Owner = this, Fascicolo = fascicolo, Context = impostazioni }.ChooseFolder(proprietario, chiedi);

    private void RecordSavedDocument(CaseFile fascicolo, string percorso) =>
        new ItemSelectionHandler { Owner = this, Fascicolo = fascicolo }.ShowSavedFile(percorso);

    /// <summary>Opens the selected case again on the portal, in the court's session.</summary>
    private Task ReconnectAsync(DocumentService servizio, CaseSummary corte) =>
        new CancellableLoader { Selected = corte, Handler = new ItemSelectionHandler { Owner = this, Fascicolo = CaseBrowser.GetSelectedCase(), Service = servizio } }.LoadAsync();

    // ---- handlers: each joins a button, an event or a timer to the method that does its job ----

    private async void OnUpdateClickAsync(object? sender, EventArgs e) => await RefreshDossiersAsync(PttConsultazione.Ptt.ModoAggiornamento.Automatico, null);

    /// <summary>
    /// With no selected case this does nothing.
    /// </summary>
    private async void OnDocumentClickAsync(object? sender, EventArgs e)
    {
        if (CaseBrowser.GetSelectedCase() is { } fascicolo) await OpenDossierAsync(fascicolo);
    }

    private async void OnDocumentsClickAsync(object? sender, EventArgs e) => await ShowCaseDocumentsAsync(null, false);

    private void OnFolderClicked(object? sender, EventArgs e) => OpenClientFolder(false);

    private void OnSaveClicked(object? sender, EventArgs e) => StartDepositTool();

    private void OnShowPortalTabClicked(object? sender, EventArgs e) => MainTabs.SelectedTab = PortalTab;

    private void OnShowCalendarTabClicked(object? sender, EventArgs e) => MainTabs.SelectedTab = CalendarTab;

    private async void OnConnectGoogleAsync(object? sender, EventArgs e) => await ConnectGoogleAsync();

    /// <summary>SyncCalendarAsync has already reported a failure when it rethrows it.</summary>
    private async void OnSyncCalendarAsync(object? sender, EventArgs e)
    {
        // An exception escaping an async void handler would be raised on the UI thread's context,
        // so it is caught here.
        try { await SyncCalendarAsync(true); } catch { }
    }

    private void OnExportClicked(object? sender, EventArgs e) => ExportCalendar();

    private void OnCasesExportClicked(object? sender, EventArgs e) => ExportCalendar();

    private async void OnUpdateCourtAsync(object? sender, EventArgs e) => await ShowCourtDialogAsync();

    /// <summary>
    /// Only signals the token; the running load decides when to stop.
    /// </summary>
    private void OnCancelClicked(object? sender, EventArgs e) => LoadCancellation?.Cancel();

    private async void OnEventDocumentAsync(object? sender, CaseEvent evento) => await ShowCaseDocumentsAsync(evento, false);

    private async void OnDownloadDossierAsync(object? sender, EventArgs e) => await ShowCaseDocumentsAsync(null, true);

    private void OnFolderRequested(object? sender, bool scegli) => OpenClientFolder(scegli);

    /// <summary>
    /// The hearings view's sync request goes through the same handler as the calendar view's, with
    /// the same catch.
    /// </summary>
    private void OnSyncCalendarRequested(object? sender, EventArgs e) => OnSyncCalendarAsync(sender, e);

    private void OnCountChanged(object? sender, EventArgs e) => FooterLabel.Text = CaseBrowser.Conteggio;

    /// <summary>
    /// The tab is switched before the case is selected, so the selection shows in the visible list.
    /// </summary>
    private void OnCaseRequested(object? sender, string chiave)
    {
        MainTabs.SelectedTab = HomeTab;
        CaseBrowser.SelectCase(chiave);
    }

    /// <summary>
    /// Runs every three seconds once a session is open.
    /// </summary>
    private async void OnMessageTimerTickAsync(object? sender, EventArgs e) => await UpdateAsync(true);

    private async void OnIdleTimerTickAsync(object? sender, EventArgs e) => await SessionController.PingSessionAsync();

    private async void OnShownAsync(object? sender, EventArgs e) => await InitializeAsync();

    /// <summary>
    /// The six-hour tick repeats the start-up checks.
    /// </summary>
    private async void OnDailyCheckTimerTickAsync(object? sender, EventArgs e) => await RunStartupAsync();

    /// <summary>Once the user is enabled, pages outside the portal's allowed area are not opened; the banner over the page says so.</summary>
    private void OnNavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // Before the user is enabled, any address is allowed.
        if (!UtenteAbilitato || IsAllowedUrl(e.Uri)) return;
        e.Cancel = true;
        SetBannerVisible(true);
    }

    /// <summary>A page that has loaded lets UpdateAsync send the session request again.</summary>
    private void OnNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed navigation leaves IsBusy as it was.
        if (e.IsSuccess) IsBusy = false;
    }
}
