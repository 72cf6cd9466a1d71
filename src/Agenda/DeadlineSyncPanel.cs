/*
 * Lets the user edit and save settings for the case-file folders and for syncing deadlines to
 * Google Calendar. The constructor builds two sections of controls and then calls LoadSettings,
 * which fills them from AgendaSettings and calls RefreshStatus and UpdatePreview. SaveSettings
 * writes the controls back. The Google buttons save first and then either act directly or raise an
 * event for the host to handle. Each combo box matches a static (Key, Label) table by position, so
 * the selected index converts between the stored key and the label shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Resources;
using Texts = Resources2.Texts;

namespace Agenda;

/// <summary>Impostazioni delle cartelle delle pratiche e della sincronizzazione delle scadenze con Google Calendar</summary>
public sealed class DeadlineSyncPanel : UserControl
{
    // Modalità di denominazione delle cartelle: chiave salvata, etichetta mostrata
    private static readonly (string Key, string Label)[] NamingModes =
    {
        (Texts.FB(), Texts.Fb()),
        (Texts.FC(), Texts.Fc()),
        (Texts.FD(), Texts.Fd()),
    };

    // Promemoria degli eventi: chiave salvata, etichetta mostrata
    private static readonly (string Key, string Label)[] Reminders =
    {
        (Texts.E(), Texts.FE()),
        (Texts.Fe(), Texts.FF()),
        (Texts.Ff(), Texts.FG()),
        (Texts.Fg(), Texts.FH()),
        (Texts.Fh(), Texts.FI()),
        (Texts.Fi(), Texts.FJ()),
    };

    // Colori degli eventi: chiave salvata, etichetta mostrata
    private static readonly (string Key, string Label)[] Colors =
    {
        (Texts.E(), Texts.Fj()),
        (Texts.FK(), Texts.Fk()),
        (Texts.FL(), Texts.Fl()),
        (Texts.FM(), Texts.Fm()),
        (Texts.FN(), Texts.Fn()),
        (Texts.FO(), Texts.Fo()),
        (Texts.FP(), Texts.Fp()),
        (Texts.FQ(), Texts.Fq()),
        (Texts.FR(), Texts.Fr()),
        (Texts.FS(), Texts.Fs()),
        (Texts.FT(), Texts.Ft()),
        (Texts.FU(), Texts.Fu()),
    };

    /// <summary>
    /// Supplies the case files for the title preview and the court list. The default returns an
    /// empty sequence, so both still work before a host sets Fascicoli.
    /// </summary>
    private Func<IEnumerable<CaseFile>> fascicoli = () => Array.Empty<CaseFile>();

    private readonly TextBox folderTextBox = new TextBox { Width = 560 };
    private readonly RadioButton rootRadio = new RadioButton { Text = Texts.Ez(), AutoSize = true };
    private readonly RadioButton subfolderRadio = new RadioButton { Text = Texts.eA(), AutoSize = true };
    private readonly TextBox subfolderTextBox = new TextBox { Width = 200 };
    /// <summary>
    /// Its items are added in the same order as NamingModes, so SelectedIndex is also the index
    /// into that table. reminderCombo and colorCombo follow the same rule with Reminders and
    /// Colors.
    /// </summary>
    private readonly ComboBox namingModeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560 };
    private readonly CheckBox confirmNoticeCheck = new CheckBox { AutoSize = true, Text = Texts.ea() };
    private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new Size(900, 0) };
    private readonly TextBox titleTextBox = new TextBox { Width = 600 };
    private readonly Label previewLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(0, 90, 160) };
    /// <summary>
    /// The stored duration must stay within 5 to 480. LoadSettings clamps to this range because
    /// setting Value outside Minimum and Maximum throws.
    /// </summary>
    private readonly NumericUpDown durationUpDown = new NumericUpDown { Minimum = 5, Maximum = 480, Increment = 15, Width = 70 };
    private readonly ComboBox reminderCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly ComboBox colorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly TextBox calendarTextBox = new TextBox { Width = 260, ReadOnly = true, PlaceholderText = Texts.eB(), TabStop = false };
    private readonly CheckBox autoSyncCheck = new CheckBox { Text = Texts.eb(), AutoSize = true };
    private readonly CheckBox timedEventCheck = new CheckBox { AutoSize = true, Text = Texts.eC() };
    private readonly CheckBox depositTermsCheck = new CheckBox { AutoSize = true, Text = Texts.ec() };
    /// <summary>
    /// The left margin of 24 indents this box under depositTermsCheck. It is enabled only while
    /// that box is ticked.
    /// </summary>
    private readonly CheckBox suspensionTermsCheck = new CheckBox { AutoSize = true, Text = Texts.eD(), Margin = new Padding(24, 0, 3, 3) };
    /// <summary>
    /// Set in the constructor when its button row is built. RefreshStatus shows or hides it, so it
    /// must be set before the constructor calls LoadSettings.
    /// </summary>
    private GlyphButton importButton;
    private readonly CheckBox syncPastCheck = new CheckBox { AutoSize = true, Text = Texts.ed() };

    /// <summary>
    /// Raised by the connect button, the sync button and the calendar button, each only after
    /// SaveSettings has run. The host does the actual work.
    /// </summary>
    public event EventHandler? CollegaGoogleRichiesto;

    public event EventHandler? SincronizzaRichiesto;

    public event EventHandler? ScegliCalendarioRichiesto;

    /// <summary>Fornisce le pratiche correnti, usate per l'anteprima e per l'elenco delle corti</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<IEnumerable<CaseFile>> Fascicoli
    {
        get => fascicoli;
        set => fascicoli = value;
    }

    public DeadlineSyncPanel()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(10, 8, 10, 6);
        BackColor = Theme.Background;

        namingModeCombo.Items.AddRange(NamingModes.Select(m => (object)m.Label).ToArray());
        reminderCombo.Items.AddRange(Reminders.Select(r => (object)r.Label).ToArray());
        colorCombo.Items.AddRange(Colors.Select(c => (object)c.Label).ToArray());

        // Sezione cartelle delle pratiche
        (SectionPanel folderSection, FlowLayoutPanel folderBody) = CreateSection(Texts.eE(), PttStile.Glifo.Cartella);
        // The browse button opens a folder dialog that starts at the path already in
        // folderTextBox.
        folderBody.Controls.Add(Row(CreateLabel(Texts.ee(), 150), folderTextBox, CreateButton(Texts.Dw(), PttStile.Glifo.Cartella, OnBrowseFolderClick)));
        folderBody.Controls.Add(rootRadio);
        folderBody.Controls.Add(Row(subfolderRadio, subfolderTextBox));
        // The two options sit in different panels, so Windows Forms does not group them: each
        // unticks the other.
        rootRadio.CheckedChanged += (_, _) => subfolderRadio.Checked = !rootRadio.Checked;
        subfolderRadio.CheckedChanged += (_, _) => rootRadio.Checked = !subfolderRadio.Checked;
        folderBody.Controls.Add(Row(CreateLabel(Texts.eF(), 150), namingModeCombo));
        folderBody.Controls.Add(confirmNoticeCheck);
        folderBody.Controls.Add(CreateLabel(Texts.ef(), 900));
        folderBody.Controls.Add(Row(CreateButton(Texts.eG(), PttStile.Glifo.Salva, OnSaveFolderClick)));

        // Sezione Google Calendar
        (SectionPanel googleSection, FlowLayoutPanel googleBody) = CreateSection(Texts.eg(), PttStile.Glifo.Google);
        googleBody.Controls.Add(statusLabel);
        googleBody.Controls.Add(CreateLabel(Texts.eH(), 900));
        // This is attached before LoadSettings sets the title, so that assignment already
        // refreshes the preview.
        titleTextBox.TextChanged += OnTitleTextChanged;
        googleBody.Controls.Add(Row(
            CreateLabel(Texts.eh(), 100),
            titleTextBox,
            CreateButton(Texts.eI(), PttStile.Glifo.Nessuno, OnResetTitleClick),
            CreateButton(Texts.ei(), PttStile.Glifo.Corte, OnCourtAbbreviationsClick)));
        Label placeholdersLabel = CreateLabel(Texts.eJ(), 900);
        placeholdersLabel.ForeColor = Theme.TextMuted;
        googleBody.Controls.Add(placeholdersLabel);
        googleBody.Controls.Add(previewLabel);
        googleBody.Controls.Add(timedEventCheck);
        googleBody.Controls.Add(depositTermsCheck);
        googleBody.Controls.Add(suspensionTermsCheck);
        googleBody.Controls.Add(syncPastCheck);
        Label termsLabel = CreateLabel(Texts.ej(), 900);
        termsLabel.ForeColor = Theme.TextMuted;
        googleBody.Controls.Add(termsLabel);
        timedEventCheck.CheckedChanged += OnTimedEventChanged;
        depositTermsCheck.CheckedChanged += OnDepositTermsChanged;
        googleBody.Controls.Add(Row(
            CreateLabel(Texts.eK(), 100),
            durationUpDown,
            CreateLabel(Texts.ek(), 110),
            reminderCombo,
            CreateLabel(Texts.eL(), 80),
            colorCombo));
        autoSyncCheck.Margin = new Padding(20, 4, 3, 3);
        googleBody.Controls.Add(Row(
            CreateLabel(Texts.el(), 100),
            calendarTextBox,
            CreateButton(Texts.eM(), PttStile.Glifo.Calendario, OnChooseCalendarClick),
            autoSyncCheck));
        // The import button is stored here because RefreshStatus hides it when
        // GoogleCalendarClient.AppIncorporata is true.
        googleBody.Controls.Add(Row(
            importButton = CreateButton(Texts.em(), PttStile.Glifo.Documento, OnImportCredentialsClick),
            CreateButton(Texts.eN(), PttStile.Glifo.Google, OnConnectGoogleClick),
            CreateButton(Texts.en(), PttStile.Glifo.Aggiorna, OnSyncClick),
            CreateButton(Texts.eG(), PttStile.Glifo.Salva, OnSaveGoogleClick)));

        Controls.Add(folderSection);
        Controls.Add(googleSection);
        VisibleChanged += OnVisibleChanged;
        // Must run last. RefreshStatus reads importButton and the preview reads titleTextBox, so
        // both need to exist and be wired first.
        LoadSettings();
    }

    /// <summary>Carica le impostazioni salvate nei controlli</summary>
    public void LoadSettings()
    {
        AgendaSettings settings = AgendaSettings.Load();
        folderTextBox.Text = settings.CartellaPratiche;
        // The subfolder option is chosen exactly when a non-blank subfolder is stored. The
        // cross-linked CheckedChanged handlers already untick the root option, and the next line
        // sets it to match anyway.
        subfolderRadio.Checked = !string.IsNullOrWhiteSpace(settings.Sottocartella);
        rootRadio.Checked = !subfolderRadio.Checked;
        // When no subfolder is stored, the text box shows a suggested name from Texts.eO(). It is
        // saved only if the user picks the subfolder option.
        subfolderTextBox.Text = string.IsNullOrWhiteSpace(settings.Sottocartella) ? Texts.eO() : settings.Sottocartella;
        // FindIndex returns -1 for a key missing from the table, and Math.Max turns that into 0. A
        // stored key that is unknown or absent therefore selects the first naming mode.
        namingModeCombo.SelectedIndex = Math.Max(0, Array.FindIndex(NamingModes, m => m.Key == settings.ModoNome));
        confirmNoticeCheck.Checked = settings.ConfermaInformativa;
        titleTextBox.Text = settings.TitoloEvento;
        // Example: a stored 600 becomes 480 and a stored 0 becomes 5, so Value never throws.
        durationUpDown.Value = Math.Clamp(settings.DurataMinuti, 5, 480);
        reminderCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Reminders, r => r.Key == settings.Promemoria));
        colorCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Colors, c => c.Key == settings.Colore));
        calendarTextBox.Text = settings.Calendario;
        autoSyncCheck.Checked = settings.SincronizzaAutomatico;
        timedEventCheck.Checked = settings.EventoConOrario;
        // The duration matters only for timed events, so it is enabled exactly when
        // EventoConOrario is on. OnTimedEventChanged keeps this in step afterwards.
        durationUpDown.Enabled = settings.EventoConOrario;
        depositTermsCheck.Checked = settings.TerminiDeposito;
        suspensionTermsCheck.Checked = settings.TerminiSospensiva;
        suspensionTermsCheck.Enabled = settings.TerminiDeposito;
        syncPastCheck.Checked = settings.SincronizzaPassate;
        RefreshStatus();
    }

    /// <summary>Salva i valori dei controlli nelle impostazioni</summary>
    public void SaveSettings()
    {
        // Starts from the loaded settings instead of a new object. Properties this method does not
        // assign, such as SigleCorti, are saved as they were loaded.
        AgendaSettings settings = AgendaSettings.Load();
        settings.CartellaPratiche = folderTextBox.Text.Trim();
        // Characters from Path.GetInvalidFileNameChars are removed from the subfolder name. On
        // Windows, "Atti:Vecchi" becomes "AttiVecchi". When the root option is chosen, Texts.E()
        // is stored instead.
        settings.Sottocartella = subfolderRadio.Checked
            ? string.Concat(subfolderTextBox.Text.Trim().Where(c => !Path.GetInvalidFileNameChars().Contains(c)))
            : Texts.E();
        // If a combo box has no selection, SelectedIndex is -1. Math.Max maps that to the first
        // entry, so a valid key is always written.
        settings.ModoNome = NamingModes[Math.Max(0, namingModeCombo.SelectedIndex)].Key;
        settings.ConfermaInformativa = confirmNoticeCheck.Checked;
        // A blank title is replaced with the same default that OnResetTitleClick restores.
        settings.TitoloEvento = string.IsNullOrWhiteSpace(titleTextBox.Text) ? Texts.eo() : titleTextBox.Text.Trim();
        settings.DurataMinuti = (int)durationUpDown.Value;
        settings.Promemoria = Reminders[Math.Max(0, reminderCombo.SelectedIndex)].Key;
        settings.Colore = Colors[Math.Max(0, colorCombo.SelectedIndex)].Key;
        settings.Calendario = calendarTextBox.Text.Trim();
        settings.SincronizzaAutomatico = autoSyncCheck.Checked;
        settings.EventoConOrario = timedEventCheck.Checked;
        settings.TerminiDeposito = depositTermsCheck.Checked;
        settings.TerminiSospensiva = suspensionTermsCheck.Checked;
        settings.SincronizzaPassate = syncPastCheck.Checked;
        settings.Save();
    }

    /// <summary>Aggiorna lo stato del collegamento a Google e l'anteprima del titolo</summary>
    public void RefreshStatus()
    {
        AgendaSettings settings = AgendaSettings.Load();
        // Read once here and used both for the validity text and for the colour test below.
        DateTime? expiry = GoogleCalendarClient.Scadenza;

        string status;
        // There are three states, checked in order: no credentials, credentials but not connected,
        // and connected. Only the connected state adds calendar and expiry details.
        if (GoogleCalendarClient.CredenzialiPresenti)
        {
            if (GoogleCalendarClient.Collegato)
            {
                string calendar = string.IsNullOrWhiteSpace(settings.Calendario)
                    ? Texts.eQ()
                    : Texts.ep() + settings.Calendario + Texts.Bz();
                string validity;
                if (expiry.HasValue)
                {
                    // An expiry in the past and a future one use different surrounding texts. Both
                    // are formatted with the pattern from Texts.Eh().
                    validity = expiry.Value < DateTime.Now
                        ? Texts.eS() + expiry.Value.ToString(Texts.Eh()) + Texts.es()
                        : Texts.eR() + expiry.Value.ToString(Texts.Eh()) + Texts.er();
                }
                else
                {
                    validity = Texts.E();
                }
                status = Texts.eP() + calendar + Texts.eq() + validity;
            }
            else
            {
                status = Texts.eT();
            }
        }
        else
        {
            status = Texts.et();
        }
        statusLabel.Text = status;

        // With no expiry, the lifted comparison expiry < DateTime.Now is false, so its negation is
        // true. A connected client without a known expiry therefore counts as active and is shown
        // in green.
        bool active = GoogleCalendarClient.CredenzialiPresenti
            && GoogleCalendarClient.Collegato
            && !(expiry < DateTime.Now);
        statusLabel.ForeColor = active ? Color.FromArgb(30, 120, 50) : Color.DimGray;
        importButton.Visible = !GoogleCalendarClient.AppIncorporata;
        UpdatePreview();
    }

    /// <summary>Mostra il titolo che avrebbe un evento d'esempio con il modello corrente</summary>
    private void UpdatePreview()
    {
        // Picks the most frequent court among the current case files. GroupBy keeps
        // first-appearance order and OrderByDescending is stable. With courts A, B, A, the result
        // is A (2 files); on a tie, the court that appears first wins. With no files, Texts.eU()
        // is used.
        string court = Fascicoli()
            .GroupBy(f => f.Corte)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? Texts.eU();
        // The sample hearing falls one month from today. The same formatted date appears in the
        // event's Data and in its Descrizione.
        string date = DateTime.Today.AddMonths(1).ToString(Texts.CG());
        CaseFile sample = new CaseFile
        {
            Corte = court,
            Registro = Texts.eu(),
            Numero = Texts.eV(),
            Anno = DateTime.Today.Year.ToString(),
            Parti = Texts.ev(),
            Proponente = Texts.eW(),
            Resistente = Texts.ew(),
            Eventi = new List<CaseEvent>
            {
                new CaseEvent { Data = date, Descrizione = Texts.Ee() + date + Texts.eX() }
            }
        };
        // The sample runs through the same HearingTools.ExtractEvents call, with the current title
        // template and saved court abbreviations. The preview therefore shows the template as it
        // is being typed.
        CalendarEvent? first = HearingTools.ExtractEvents(new[] { sample }, new DateTime(2000, 1, 1), titleTextBox.Text, AgendaSettings.Load().SigleCorti)
            .FirstOrDefault();
        // If the template yields no event, the preview is cleared instead of showing a stale
        // title.
        previewLabel.Text = first is null ? Texts.E() : Texts.ex() + first.Titolo;
    }

    /// <summary>Finestra per modificare le sigle brevi delle corti usate nei titoli</summary>
    private void EditCourtAbbreviations()
    {
        AgendaSettings settings = AgendaSettings.Load();
        using Form dialog = new Form
        {
            Text = Texts.eY(),
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(900, 560)
        };
        Theme.ApplyFormStyle(dialog);

        DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false
        };
        GridStyling.StyleDataGridView(grid);

        // Each tuple gives the column name, header, fill weight and whether the column is
        // read-only. With Fill sizing, the weights 60, 18 and 22 split the grid width in those
        // proportions. Only the third column, the custom abbreviation, is editable.
        foreach ((string name, string header, float weight, bool readOnly) in new[]
        {
            (Texts.dC(), Texts.dC(), 60f, true),
            (Texts.ey(), Texts.eZ(), 18f, true),
            (Texts.ez(), Texts.FA(), 22f, false),
        })
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                FillWeight = weight,
                ReadOnly = readOnly,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
        }

        // The rows list every court that appears in a case file or already has a saved
        // abbreviation, so overrides for courts no longer in use stay editable. Texts.E() is
        // excluded, duplicates are removed, and the result is sorted with the default string
        // comparer.
        IEnumerable<string> courts = Fascicoli()
            .Select(f => f.Corte)
            .Concat(settings.SigleCorti.Keys)
            .Where(c => c != Texts.E())
            .Distinct()
            .OrderBy(c => c);
        foreach (string court in courts)
        {
            // Each row shows the court, the abbreviation HearingTools resolves for it when no
            // saved map is given, and the saved override, if any.
            grid.Rows.Add(court, HearingTools.ResolveCourtAbbreviation(court, null), settings.SigleCorti.GetValueOrDefault(court) ?? Texts.E());
        }

        Label hint = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(4, 4, 4, 8),
            Text = Texts.Fa()
        };
        FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        GlyphButton okButton = new GlyphButton(Texts.aA(), PttStile.Glifo.Salva) { IsPrimary = true, DialogResult = DialogResult.OK };
        GlyphButton cancelButton = new GlyphButton(Texts.aa(), PttStile.Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        // With right-to-left flow, the first control added, cancelButton, ends up rightmost, with
        // OK to its left. Setting CancelButton makes Esc close the dialog as Cancel.
        buttons.Controls.AddRange(new Control[] { cancelButton, okButton });
        dialog.CancelButton = cancelButton;
        // The grid is added before the docked hint and buttons. Windows Forms docks the controls
        // added last first, so the Top and Bottom bars take their space and the grid fills what is
        // left.
        dialog.Controls.Add(grid);
        dialog.Controls.Add(hint);
        dialog.Controls.Add(buttons);

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // EndEdit commits a cell that is still being edited, so the value typed last before OK is
        // included.
        grid.EndEdit();
        // Settings are loaded again rather than reusing the copy read before the dialog opened, so
        // the save starts from the currently stored values.
        settings = AgendaSettings.Load();
        // Rows with a blank abbreviation are dropped, so clearing a cell removes that court's
        // override. The court names were made distinct above, so ToDictionary gets unique keys.
        settings.SigleCorti = grid.Rows
            .Cast<DataGridViewRow>()
            .Select(r => (
                Court: Convert.ToString(r.Cells[Texts.dC()].Value) ?? Texts.E(),
                Abbreviation: (Convert.ToString(r.Cells[Texts.ez()].Value) ?? Texts.E()).Trim()))
            .Where(x => x.Abbreviation != Texts.E())
            .ToDictionary(x => x.Court, x => x.Abbreviation);
        settings.Save();
        UpdatePreview();
    }

    /// <summary>Aggiunge un controllo in cima al pannello</summary>
    public void AddControlAtTop(Control control)
    {
        Controls.Add(control);
        // Index 0 puts the control at the front of the z-order and first in the Controls
        // collection.
        Controls.SetChildIndex(control, 0);
    }

    private static (SectionPanel Section, FlowLayoutPanel Body) CreateSection(string title, PttStile.Glifo glyph)
    {
        SectionPanel section = new SectionPanel(title, glyph);
        return (section, section.Body);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label CreateLabel(string text, int maxWidth = 900)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(maxWidth, 0),
            Margin = new Padding(3, 5, 3, 3)
        };
    }

    private static GlyphButton CreateButton(string text, PttStile.Glifo glyph, EventHandler onClick)
    {
        GlyphButton button = new GlyphButton(text, glyph);
        button.Click += onClick;
        return button;
    }

    private void OnBrowseFolderClick(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = folderTextBox.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            folderTextBox.Text = dialog.SelectedPath;
        }
    }

    private void OnSaveFolderClick(object? sender, EventArgs e)
    {
        // Saves all settings, including the Google section, not only the folder fields.
        SaveSettings();
        MessageBox.Show(this, Texts.FV(), Texts.H());
    }

    private void OnTitleTextChanged(object? sender, EventArgs e)
    {
        UpdatePreview();
    }

    private void OnResetTitleClick(object? sender, EventArgs e)
    {
        titleTextBox.Text = Texts.eo();
    }

    private void OnCourtAbbreviationsClick(object? sender, EventArgs e)
    {
        EditCourtAbbreviations();
    }

    private void OnTimedEventChanged(object? sender, EventArgs e)
    {
        durationUpDown.Enabled = timedEventCheck.Checked;
    }

    private void OnDepositTermsChanged(object? sender, EventArgs e)
    {
        // Only the enabled state changes. A ticked suspension box that becomes disabled keeps its
        // Checked value, and SaveSettings still writes it.
        suspensionTermsCheck.Enabled = depositTermsCheck.Checked;
    }

    private void OnChooseCalendarClick(object? sender, EventArgs e)
    {
        // Saves first so the stored settings match the form before the host handles the event.
        // OnConnectGoogleClick and OnSyncClick follow the same order.
        SaveSettings();
        ScegliCalendarioRichiesto?.Invoke(this, EventArgs.Empty);
    }

    private void OnImportCredentialsClick(object? sender, EventArgs e)
    {
        using OpenFileDialog dialog = new OpenFileDialog { Filter = Texts.Fv() };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Any failure while importing is shown as a message box rather than passed up.
            // RefreshStatus then runs either way.
            GoogleCalendarClient.ImportClientSecret(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Texts.Dn());
        }
        // Updates the status text, its colour and whether the import button is visible after the
        // import attempt.
        RefreshStatus();
    }

    private void OnConnectGoogleClick(object? sender, EventArgs e)
    {
        SaveSettings();
        CollegaGoogleRichiesto?.Invoke(this, EventArgs.Empty);
    }

    private void OnSyncClick(object? sender, EventArgs e)
    {
        SaveSettings();
        SincronizzaRichiesto?.Invoke(this, EventArgs.Empty);
    }

    private void OnSaveGoogleClick(object? sender, EventArgs e)
    {
        SaveSettings();
        // Refreshes the status because the calendar name shown in it comes from the settings just
        // saved.
        RefreshStatus();
    }

    private void OnVisibleChanged(object? sender, EventArgs e)
    {
        if (Visible)
        {
            // Each time the panel becomes visible, it scrolls back to the top.
            AutoScrollPosition = new Point(0, 0);
        }
    }
}
