/*
 * Runs MainForm end to end over two stored cases, in offline mode unless a test switches it off.
 * Each test moves the program's own stored files aside in the constructor and puts them back in
 * Dispose. Modal dialogs block the calling code, so the tests answer them with WinForms timers
 * that scan Application.OpenForms. Private members are reached by reflection where no public
 * control exposes the state under test.
 */
using App.Resources;
using Resources2;

namespace Agenda.Tests;

/// <summary>
/// The main window behind the licence gate, over stored cases written in the program's data folder
/// (the files it touches there are put back as they were).
/// </summary>
public class MainFormTests : IDisposable
{
    /// <summary>
    /// A valid licence result, so the window opens without reading a licence file.
    /// </summary>
    static readonly LicenseResult Licence = new(true, "", new LicenseData("PTT-Consultazione", "RSSMRA85T10A562S", "Mario Rossi", "PIENA", "2026-01-01", "2099-12-31", "*", "x"));
    /// <summary>
    /// The stored files the window reads and writes, which are moved aside for the test.
    /// </summary>
    static readonly string[] Files = { Texts.Lb(), Texts.Lg(), Texts.Ld(), Texts.LE() };
    readonly string backup = Temp.Folder();

    public MainFormTests()
    {
        // Only existing files are moved; xUnit creates a new instance for each test, so this runs
        // before every test.
        foreach (var name in Files.Where(n => File.Exists(Stored(n)))) File.Move(Stored(name), Path.Combine(backup, name));
        // The static flag is reset to offline for every test; online tests clear it after
        // construction.
        MainForm.IsOfflineMode = true;
    }

    public void Dispose()
    {
        foreach (var name in Files)
        {
            // The file the test wrote is deleted first, so moving the original back does not find
            // the target taken.
            if (File.Exists(Stored(name))) File.Delete(Stored(name));
            if (File.Exists(Path.Combine(backup, name))) File.Move(Path.Combine(backup, name), Stored(name));
        }
    }

    static string Stored(string name) => Path.Combine(JsonStorage.Cartella, name);

    /// <summary>
    /// The news stamp doubles as the event's first-seen time.
    /// </summary>
    static CaseFile Case(string corte, string numero, string novita) => new()
    {
        Corte = corte, Registro = "RGR", Numero = numero, Anno = "2024", Parti = "ROSSI MARIO C/ AGENZIA", Stato = "pendente", UltimaNovita = novita,
        Eventi = { new CaseEvent { Data = "05/03/2024", Descrizione = "Deposito ricorso", PrimaVista = novita } }
    };

    /// <summary>
    /// Firenze has news stamped "0", so it starts unread.
    /// </summary>
    static readonly CaseFile Firenze = Case("Corte di giustizia tributaria di primo grado di Firenze", "1", "0");
    /// <summary>
    /// Prato has no news stamp, so it starts read.
    /// </summary>
    static readonly CaseFile Prato = Case("Corte di giustizia tributaria di primo grado di Prato", "2", "");

    /// <summary>Opens MainForm over the two stored cases and runs body on it.</summary>
    static void WithWindow(Action<MainForm> body)
    {
        // The cases are saved before the window is created, so it loads them at startup.
        JsonStorage.SaveEntries(new List<CaseFile> { Firenze, Prato });
        Ui.Run(() =>
        {
            Ui.CloseMessageBoxes();
            Ui.Messages.Clear();
            using var form = new MainForm(Licence);
            form.Show();
            // Lets the handlers queued by Show run before the body inspects the window.
            Application.DoEvents();
            body(form);
        });
    }

    /// <summary>
    /// Single() fails unless exactly one control of the type exists.
    /// </summary>
    static T Only<T>(Control root) => Ui.All(root).OfType<T>().Single();

    [Fact]
    public void WindowOpensWithItsTabsNavButtonsStatusStripAndLicenceBanner()
    {
        WithWindow(form =>
        {
            // Offline, the window shows four tabs in this order.
            Assert.Equal(new[] { Texts.CC(), Texts.Cc(), Texts.CP(), Texts.CD() }, Only<TabControl>(form).TabPages.Cast<TabPage>().Select(p => p.Text));
            foreach (var text in new[] { Texts.by(), Texts.bZ(), Texts.bz(), Texts.CA(), Texts.Ca(), Texts.CB(), Texts.Cb() })
                Assert.True(Ui.Find<GlyphButton>(form, text).Visible);
            // The status strip has four items: item 0 carries messages, and item 3 carries the
            // case count.
            Assert.Equal(4, Only<StatusStrip>(form).Items.Count);
            Assert.Single(Ui.All(form).OfType<LicenseBanner>());
        });
    }

    [Fact]
    public void OnlineTheSessionStartEndsInItsOwnErrorWithOnlyThePortalTab()
    {
        // Set after the constructor reset, so this window starts online.
        MainForm.IsOfflineMode = false;
        WithWindow(form =>
        {
            // The portal's address is a hidden string, so the browser refuses it and the start reports it.
            Ui.WaitFor(() => Ui.Messages.Any(m => m.StartsWith(Texts.MM())));
            // After the failed start, only the portal tab remains, and the status begins with the
            // failure text.
            Assert.Equal(new[] { Texts.CP() }, Only<TabControl>(form).TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.StartsWith(Texts.Ml(), Only<StatusStrip>(form).Items[0].Text);
        });
    }

    [Fact]
    public void OnlineAPortalButtonShowsThePageWithItsAddressAndTheBarSignsOut()
    {
        MainForm.IsOfflineMode = false;
        WithWindow(form =>
        {
            Ui.WaitFor(() => Ui.Messages.Any(m => m.StartsWith(Texts.MM())));
            var view = Only<Microsoft.Web.WebView2.WinForms.WebView2>(form);
            var opened = new List<string>();
            view.CoreWebView2.NavigationStarting += (_, e) => opened.Add(e.Uri);
            // The portal button is found by the combined text of two labels.
            var portal = Ui.Find<PortalButton>(form, Texts.Cp() + Texts.Cs());
            portal.PerformClick();
            Assert.True(view.Visible);
            Assert.False(portal.Visible);
            Ui.WaitFor(() => opened.Count > 0);
            // The first navigation goes to the address LabelMap holds for the button's label.
            Assert.Equal(WebSessionManager.LabelMap[Texts.Cs()], opened[0]);

            // Signed in as the holder (the portal's identity check is a hidden script here).
            var session = (WebSessionManager)typeof(MainForm).GetField("SessionController", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
            typeof(WebSessionManager).GetProperty("CfIdentita").SetValue(session, Licence.Dati.CodiceFiscale);
            typeof(MainForm).GetProperty("UtenteAbilitato").SetValue(form, true);
            Ui.Find<GlyphButton>(form, Texts.Cr()).PerformClick();
            // Signing out clears the identity, disables the user and shows the portal button
            // again.
            Assert.Equal(("", false, true), (session.CfIdentita, form.UtenteAbilitato, portal.Visible));
        });
    }

    [Fact]
    public void StoredCasesShowRowsDetailsEventsAndAreMarkedRead()
    {
        WithWindow(form =>
        {
            var view = Only<CaseBrowserControl>(form);
            // Ordering by a null DataSource puts the bound case grid first and the events grid
            // second.
            var grids = Ui.All(view).OfType<DataGridView>().OrderBy(g => g.DataSource == null).ToList();
            Assert.Equal(2, grids[0].Rows.Count);
            view.SelectCase(Prato.Chiave);
            Assert.Contains(Prato.Corte, Ui.All(view).OfType<TextBox>().Single(b => b.Multiline).Text);
            Assert.Equal("05/03/2024", grids[1].Rows[0].Cells[1].Value);
            // The status count item shows the same text as the view's count.
            Assert.Equal(view.Conteggio, Only<StatusStrip>(form).Items[3].Text);

            // Only a case with news after its last reading is unread; reading stamps it.
            bool Unread(CaseFile c) => grids[0].Rows.Cast<DataGridViewRow>().Any(r => r.Cells[Texts.dk()].Value as string == c.Chiave && (bool)r.Cells[Texts.dL()].Value);
            Assert.True(Unread(Firenze));
            Assert.False(Unread(Prato));
            view.SelectCase(Firenze.Chiave);
            // This button stamps a reading for Firenze only, as the stored map shows.
            Ui.Find<GlyphButton>(view.LayoutPanel, Texts.dV()).PerformClick();
            Assert.False(Unread(Firenze));
            Assert.Equal(new[] { Firenze.Chiave }, JsonStorage.LoadStringMap().Keys);
            // This button stamps the other case too, so the map holds both keys.
            Ui.Find<GlyphButton>(view.LayoutPanel, Texts.dv()).PerformClick();
            Assert.Equal(2, JsonStorage.LoadStringMap().Count);

            // The court filter offers the courts of the stored cases (its row filter is a hidden string).
            Assert.Equal(new[] { Texts.ED(), Firenze.CorteBreve, Prato.CorteBreve }, Ui.All(view.LayoutPanel).OfType<StyledComboBox>().First().Items.Cast<string>());
        });
    }

    [Fact]
    public void HearingsTabListsTheStoredCasesHearingsAndOpensTheCaseOnTheCasesTab()
    {
        WithWindow(form =>
        {
            var hearings = Only<ScheduleView>(form);
            // The hearing pattern is a hidden string, so no event of the stored cases reads as a hearing here.
            Assert.Contains(Ui.All(hearings).OfType<Label>(), l => l.Text == 0 + Texts.dJ());

            var tabs = Only<TabControl>(form);
            tabs.SelectedIndex = 1;
            // The private event field is read and invoked directly, as if a hearing row had been
            // chosen.
            var open = (EventHandler<string>)typeof(ScheduleView).GetField("FascicoloRichiesto", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hearings);
            open(hearings, Prato.Chiave);
            // Opening a case switches to tab 0 and selects it there.
            Assert.Equal(0, tabs.SelectedIndex);
            Assert.Equal(Prato.Chiave, Only<CaseBrowserControl>(form).GetSelectedCase().Chiave);
        });
    }

    /// <summary>Answers the next dialog the window opens (a form other than the main window and the message boxes).</summary>
    static void OnDialog(Action<Form> answer)
    {
        // The timer polls until a dialog appears, stops itself and answers only that one.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Message boxes are recognized by type name and skipped.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d is not MainForm && d.Visible && d.GetType().Name != "MessageBoxForm");
            if (dialog == null) return;
            timer.Stop(); timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    [Fact]
    public void CalendarExportWritesTheStoredCasesHearingsToAnICalendarFile()
    {
        string file = Path.Combine(Temp.Folder(), "udienze.ics");
        WithWindow(form =>
        {
            OnDialog(dialog =>
            {
                // The combo box still showing the default file name receives the full target path.
                Ui.Find<ComboBox>(dialog, "udienze.ics").Text = file;
                dialog.AcceptButton.PerformClick();
            });
            Ui.Find<GlyphButton>(Only<CaseBrowserControl>(form).LayoutPanel, Texts.df()).PerformClick();
            Assert.StartsWith("BEGIN:VCALENDAR", File.ReadAllText(file));
            // The status reports zero hearings exported, matching the empty hearings tab.
            Assert.Equal("Udienze esportate: 0 in " + file, Only<StatusStrip>(form).Items[0].Text);
        });
    }

    [Fact]
    public void CaseFolderIsChosenAmongThePractiseFoldersAndRemembered()
    {
        string practices = Temp.Folder(), folder = Path.Combine(practices, "ROSSI MARIO");
        Directory.CreateDirectory(folder);
        // The settings are saved to disk before the window opens, so it reads them.
        new AgendaSettings { CartellaPratiche = practices }.Save();
        WithWindow(form =>
        {
            Only<CaseBrowserControl>(form).SelectCase(Firenze.Chiave);
            OnDialog(dialog => dialog.AcceptButton.PerformClick());
            // The chosen folder is then shown by a program named in a hidden string, which does not start here.
            Record.Exception(() => Ui.Find<GlyphButton>(form, Texts.CA()).PerformClick());
            // The accepted folder is remembered for the case.
            Assert.Equal(folder, JsonStorage.LoadCaseFolders()[Firenze.Chiave]);
        });
    }

    [Fact]
    public void TheEventDocumentViewerNamesTheSavedCaseFolderWithoutAskingAndAsksToSaveWithoutOne()
    {
        string practices = Temp.Folder(), folder = Path.Combine(practices, "ROSSI MARIO"), file = Path.Combine(Temp.Folder(), "nota.txt");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, "x");
        var settings = new AgendaSettings { CartellaPratiche = practices, Sottocartella = "Atti" };
        WithWindow(form =>
        {
            // Only Firenze has a saved folder; Prato has none.
            JsonStorage.SaveCaseFolders(new Dictionary<string, string> { [Firenze.Chiave] = folder });
            var dialogs = new List<string>();
            using var closer = new System.Windows.Forms.Timer { Interval = 50 };
            // Closes every visible modal dialog and records its title.
            closer.Tick += (_, _) => { foreach (var d in Application.OpenForms.Cast<Form>().Where(d => d.Visible && d.Modal).ToList()) { dialogs.Add(d.Text); d.Close(); } };
            closer.Start();
            // The folder function that ShowCaseDocumentsAsync hands to the viewer of an event's only document.
            DocumentViewForm Viewer(CaseFile caso)
            {
                // The private nested handler is created by reflection, and its public fields are
                // filled as ShowCaseDocumentsAsync would fill them.
                var handler = Activator.CreateInstance(typeof(MainForm).GetNestedType("ItemSelectionHandler", System.Reflection.BindingFlags.NonPublic));
                foreach (var (name, value) in new (string, object)[] { ("Owner", form), ("Fascicolo", caso), ("Context", settings) }) handler.GetType().GetField(name).SetValue(handler, value);
                // Resolve is bound to the handler as the viewer's folder function.
                var resolve = (Func<IWin32Window, string>)Delegate.CreateDelegate(typeof(Func<IWin32Window, string>), handler, "Resolve");
                return new DocumentViewForm(new Document { Id = "d", Tipo = "Memoria", Data = "05/03/2024" }, caso, file, false, resolve, null, null);
            }
            using (var viewer = Viewer(Firenze))
            {
                // With a saved folder, the label names the folder plus its subfolder, and no
                // dialog opens.
                Assert.Empty(dialogs);
                Assert.Contains(Ui.All(viewer).OfType<Label>(), l => l.Text == Texts.aT() + "nota.txt" + Texts.aU() + Path.Combine(folder, "Atti"));
            }
            using (var viewer = Viewer(Prato))
            {
                viewer.Show();
                // Without a saved folder, the label ends with another text, and saving opens
                // exactly one dialog.
                Assert.Contains(Ui.All(viewer).OfType<Label>(), l => l.Text == Texts.aT() + "nota.txt" + Texts.at());
                Ui.Find<GlyphButton>(viewer, "Salva &in…").PerformClick();
                Assert.Single(dialogs);
            }
        });
    }

    [Fact]
    public void SettingsAreSavedAndShownAgainWithTheCourtAbbreviations()
    {
        string practices = Temp.Folder();
        WithWindow(form =>
        {
            Ui.Find<GlyphButton>(form, Texts.Cb()).PerformClick();
            var panel = Only<DeadlineSyncPanel>(form);
            Assert.True(panel.Visible);
            // The practice folder box is told apart by its 560 width.
            Ui.All(panel).OfType<TextBox>().First(b => b.Width == 560).Text = practices;
            Ui.Find<RadioButton>(panel, Texts.eA()).Checked = true;
            Ui.Find<TextBox>(panel, Texts.eO()).Text = "Atti";
            // Index 1 is saved as the naming mode Texts.FC().
            Ui.Find<ComboBox>(panel, Texts.Fb()).SelectedIndex = 1;
            Ui.Find<TextBox>(panel, Texts.eo()).Text = "{corte} {rg}";
            // This button saves the panel.
            Ui.Find<GlyphButton>(panel, Texts.eG()).PerformClick();
            // The handler is set before the button that opens the abbreviations dialog, because
            // that click returns only after the dialog closes.
            OnDialog(dialog =>
            {
                var grid = Only<DataGridView>(dialog);
                // The dialog lists the courts of the stored cases, and the third column holds each
                // abbreviation.
                Assert.Equal(new[] { Firenze.Corte, Prato.Corte }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                grid.Rows[0].Cells[2].Value = "FI";
                Ui.Find<GlyphButton>(dialog, Texts.aA()).PerformClick();
            });
            Ui.Find<GlyphButton>(panel, Texts.ei()).PerformClick();
        });
        // Read from disk after the window has closed.
        var saved = AgendaSettings.Load();
        Assert.Equal((practices, "Atti", Texts.FC(), "{corte} {rg}"), (saved.CartellaPratiche, saved.Sottocartella, saved.ModoNome, saved.TitoloEvento));
        Assert.Equal("FI", saved.SigleCorti[Firenze.Corte]);
        WithWindow(form =>
        {
            var panel = Only<DeadlineSyncPanel>(form);
            Assert.Equal(practices, Ui.All(panel).OfType<TextBox>().First(b => b.Width == 560).Text);
            Assert.True(Ui.Find<RadioButton>(panel, Texts.eA()).Checked);
            // The naming combo box is found by the item it contains.
            Assert.Equal(1, Ui.All(panel).OfType<ComboBox>().First(c => c.Items.Contains(Texts.Fb())).SelectedIndex);

            // Back to the practice folder itself: the subfolder option is unticked and none is saved.
            Ui.Find<GlyphButton>(form, Texts.Cb()).PerformClick();
            // Choosing the practice folder itself unticks the subfolder option, and saving stores
            // an empty subfolder.
            Ui.Find<RadioButton>(panel, Texts.Ez()).PerformClick();
            Assert.False(Ui.Find<RadioButton>(panel, Texts.eA()).Checked);
            Ui.Find<GlyphButton>(panel, Texts.eG()).PerformClick();
        });
        Assert.Equal("", AgendaSettings.Load().Sottocartella);
    }

    [Fact]
    public void ARefreshAskedForDuringAnotherRefreshsPromptDoesNotRunBesideIt()
    {
        // An empty case list is stored, so the refresh has no cases to process.
        JsonStorage.SaveEntries(new List<CaseFile>());
        MainForm.IsOfflineMode = false;
        Ui.Run(() =>
        {
            Ui.CloseMessageBoxes();
            Ui.Messages.Clear();
            using var form = new MainForm(Licence);
            form.Show();
            Ui.WaitFor(() => Ui.Messages.Any(m => m.StartsWith(Texts.MM())));
            // The browser's window exists, so its navigations end after Navigate returns, as in the real control.
            _ = Only<Microsoft.Web.WebView2.WinForms.WebView2>(form).Handle;
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            // Enabled as the holder; the portal check is passed over (the portal's scripts are hidden strings).
            typeof(MainForm).GetProperty("UtenteAbilitato").SetValue(form, true);
            typeof(MainForm).GetField("IsBannerShown", Private).SetValue(form, true);
            // Calls the private RefreshDossiersAsync in full mode with null as its second
            // argument.
            Task Refresh() => (Task)typeof(MainForm).GetMethod("RefreshDossiersAsync", Private).Invoke(form, new object[] { PttConsultazione.Ptt.ModoAggiornamento.Completo, null });
            bool secondAsked = false;
            Task second = null;
            // The shared closer waits while a second refresh is asked for from the first one's prompt; then both prompts are answered, newest first.
            var closer = (System.Windows.Forms.Timer)typeof(Ui).GetField("closer", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            closer.Stop();
            using var timer = new System.Windows.Forms.Timer { Interval = 30 };
            timer.Tick += (_, _) =>
            {
                var open = Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList();
                // While the first prompt is open, the second refresh is started from the UI thread
                // through BeginInvoke, so it runs inside that prompt's modal loop.
                if (!secondAsked && open.Count == 1)
                {
                    secondAsked = true;
                    form.BeginInvoke(new Action(() => second = Refresh()));
                }
                else if (open.Count == 2)
                {
                    timer.Stop();
                    // Closing newest first unwinds the nested modal loops in order.
                    foreach (var prompt in Enumerable.Reverse(open)) { prompt.DialogResult = DialogResult.OK; prompt.Close(); }
                    // Restarts the shared closer once both prompts are answered.
                    closer.Start();
                }
            };
            timer.Start();

            var first = Refresh();
            // The finally block restarts the closer even if the wait runs out.
            try { Ui.WaitFor(() => first.IsCompleted && second?.IsCompleted == true, 60); }
            finally { closer.Start(); }

            // Both refreshes end normally.
            Assert.Equal((TaskStatus.RanToCompletion, TaskStatus.RanToCompletion), (first.Status, second.Status));
            // Exactly one message with this start shows the two refreshes did not each produce it.
            Assert.Single(Ui.Messages, m => m.StartsWith(Texts.lY()));
        });
    }
}
