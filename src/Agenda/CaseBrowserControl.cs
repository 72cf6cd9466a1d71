/*
 * A WinForms user control that lists case files from JsonStorage in a filterable, sortable grid,
 * with a text summary and an events grid for the selected case. ReloadCases rebuilds a DataTable
 * with one row per case. The grid is bound to a DataView whose RowFilter Conta rebuilds from the
 * search box and both combo boxes. Each selection change refreshes the detail pane through
 * Dettaglio and restarts a three-second timer that can mark the case as read. Read state is a map
 * from case key to timestamp string, saved through JsonStorage; work outside the control, such as
 * refresh, export, folders and downloads, is raised as events for the host.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Resources;
using PttStile;
using Resources2;

namespace Agenda;

/// <summary>Lista dei fascicoli con ricerca, scope e dettaglio.</summary>
public sealed class CaseBrowserControl : UserControl {
  /// <summary>
  /// These events only notify the host and do no work here; the host decides how to refresh courts,
  /// stop, export, open folders or fetch documents.
  /// </summary>
  public event EventHandler AggiornaCorteRichiesto;
  public event EventHandler InterrompiRichiesto;
  /// <summary>
  /// The argument is false from the folder button column and the first context-menu item, and true
  /// from the second menu item.
  /// </summary>
  public event EventHandler<bool> CartellaRichiesta;
  public event EventHandler EsportaRichiesto;
  public event EventHandler<CaseEvent> DocumentoDaEventoRichiesto;
  public event EventHandler ScaricaFascicoloRichiesto;

  /// <summary>
  /// This panel is not added to the control's own Controls, so the host must place it for the
  /// toolbar to appear.
  /// </summary>
  public readonly FlowLayoutPanel LayoutPanel;
  private readonly DataTable tabella;
  private readonly DataView vista;
  private readonly DataGridView griglia;
  private readonly SearchBox cerca;
  private readonly StyledComboBox filtroCorte, filtroOrd;
  private readonly TitledPanel dettaglio;
  private readonly TextBox anagrafica;
  private readonly DataGridView eventi;
  private readonly GlyphButton aggiorna, interrompi;

  /// <summary>
  /// Keyed by Chiave; every key column value in the table must exist here, because SegnaLetti and
  /// the mark-all button index it without a check.
  /// </summary>
  private Dictionary<string, CaseFile> fascicoli = new();
  /// <summary>
  /// Case key to the timestamp string written when the case was last marked read; NonLetto compares
  /// these strings ordinally.
  /// </summary>
  private Dictionary<string, string> novitaViste = new();
  /// <summary>
  /// Guard so Abbellisci runs its column setup once per binding; ReloadCases resets it just before
  /// rebinding the grid.
  /// </summary>
  private bool ricaricaInCorso;

  /// <summary>
  /// Conteggio and Riepilogo are recomputed by Conta, which then raises ConteggioCambiato.
  /// </summary>
  public string Conteggio { get; private set; } = Texts.E();

  public string Riepilogo { get; private set; } = Texts.E();

  /// <summary>
  /// Keys of cases whose stored folder still exists on disk; RefreshFilter rebuilds it and the
  /// folder button column reads it.
  /// </summary>
  private HashSet<string> conCartella = new();

  /// <summary>
  /// Every selection change restarts this timer, so only a selection held for 3000 ms reaches the
  /// Tick handler.
  /// </summary>
  private readonly System.Windows.Forms.Timer notificaSel = new System.Windows.Forms.Timer { Interval = 3000 };

  public CaseBrowserControl() {
    LayoutPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Theme.Background };
    Dock = DockStyle.Fill;
    BackColor = Theme.Background;

    tabella = new DataTable();
    // Sixteen columns are created; the column types matter: bool for the unread flag, int for
    // number and year so they sort numerically, and DateTime for the three date columns.
    foreach ((string n, Type t) in new[] { (Texts.dk(), typeof(string)), (Texts.dL(), typeof(bool)), (Texts.dC(), typeof(string)), (Texts.dl(), typeof(string)), (Texts.dD(), typeof(string)), (Texts.dM(), typeof(int)), (Texts.dm(), typeof(int)), (Texts.dN(), typeof(string)), (Texts.dn(), typeof(string)), (Texts.dO(), typeof(string)), (Texts.Bx(), typeof(string)), (Texts.@do(), typeof(DateTime)), (Texts.dP(), typeof(string)), (Texts.dp(), typeof(DateTime)), (Texts.dQ(), typeof(DateTime)), (Texts.dq(), typeof(string)) })
      tabella.Columns.Add(n, t);
    vista = new DataView(tabella) { Sort = Texts.dR() };

    LayoutPanel.Padding = new Padding(12, 12, 12, 2);
    cerca = new SearchBox(Texts.dj()) { Size = new Size(300, 36) };
    filtroCorte = new StyledComboBox { Width = 180 };
    filtroOrd = new StyledComboBox { Width = 200 };
    // Five choices; index 0 adds no clause in Conta, and indices 1–4 each add one fixed clause.
    filtroOrd.Items.AddRange(new object[] { Texts.dr(), Texts.dS(), Texts.ds(), Texts.dT(), Texts.dt() });
    filtroOrd.SelectedIndex = 0;
    filtroOrd.Margin = new Padding(4, 4, 18, 4);
    // UpdateInterruptButtons toggles this pair while a refresh is running.
    aggiorna = Btn(Texts.dU(), Glifo.Corte, (_, _) => AggiornaCorteRichiesto?.Invoke(this, EventArgs.Empty));
    interrompi = Btn(Texts.du(), Glifo.Stop, (_, _) => InterrompiRichiesto?.Invoke(this, EventArgs.Empty));
    interrompi.Outlined = true;
    interrompi.Visible = false;
    // The mark-all button takes the rows of vista, so it marks only the cases that pass the
    // current filter; with no selection, the first button passes an empty array.
    LayoutPanel.Controls.AddRange(new Control[] {
      cerca, filtroCorte, filtroOrd,
      Btn(Texts.dV(), Glifo.Letto, (_, _) => SegnaLetti(GetSelectedCase() is { } sel ? new[] { sel } : Array.Empty<CaseFile>())),
      Btn(Texts.dv(), Glifo.TuttiLetti, (_, _) => SegnaLetti(vista.Cast<DataRowView>().Select(v => fascicoli[(string)v[Texts.dk()]]).ToArray())),
      Btn(Texts.df(), Glifo.Calendario, (_, _) => EsportaRichiesto?.Invoke(this, EventArgs.Empty)),
      aggiorna, interrompi });

    griglia = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    GridStyling.StyleDataGridView(griglia);
    GridStyling.AddStatusColumn(griglia, Texts.dO(), Texts.dQ(), Texts.dL());
    // The folder column is added by name here, and AddButtonColumn receives the same name.
    griglia.Columns.Add(new DataGridViewTextBoxColumn { Name = Texts.dW(), HeaderText = Texts.dw(), SortMode = DataGridViewColumnSortMode.NotSortable, ToolTipText = Texts.dX() });
    // The predicate is evaluated per row with the key from the bound view row. Rows whose key is
    // in conCartella return false.
    GridStyling.AddButtonColumn(griglia, Texts.dW(), Glifo.Cartella, Texts.dx(), Texts.dY(), riga => griglia.Rows[riga].DataBoundItem is DataRowView drv && !conCartella.Contains((string)drv[Texts.dk()]));
    griglia.DataSource = vista;
    // DataBindingComplete fires on every rebinding; Abbellisci ignores the repeats through
    // ricaricaInCorso.
    griglia.DataBindingComplete += (_, _) => Abbellisci();
    griglia.ColumnHeaderMouseClick += (_, e) => {
      // Only three columns are handled here, and each toggles between two sort strings: if the
      // current Sort equals the first string it switches to the second, otherwise to the first.
      // Clicks on those headers give first, second, first.
      if (new Dictionary<string, (string a, string d)> { [Texts.dl()] = (Texts.Ew(), Texts.EX()), [Texts.dP()] = (Texts.Ex(), Texts.EY()), [Texts.dO()] = (Texts.Ey(), Texts.EZ()) }.TryGetValue(griglia.Columns[e.ColumnIndex].Name, out (string a, string d) ordine))
        vista.Sort = vista.Sort == ordine.a ? ordine.d : ordine.a;
    };
    // Restarting the timer means rapid scrolling through rows never marks the passed-over cases as
    // read.
    griglia.SelectionChanged += (_, _) => { Dettaglio(); notificaSel.Stop(); notificaSel.Start(); };
    // The timer is stopped first so each selection fires once. The case is marked read only if it
    // is unread, the control is visible and the host form is not minimized; true tells SegnaLetti
    // to skip Conta and Dettaglio.
    notificaSel.Tick += (_, _) => { notificaSel.Stop(); if (GetSelectedCase() is { } cor && NonLetto(cor) && Visible && TopLevelControl is Form f && f.WindowState != FormWindowState.Minimized) SegnaLetti(new[] { cor }, true); };
    // The current cell moves to the clicked row first, so the host's handler sees that row through
    // GetSelectedCase.
    griglia.CellClick += (_, e) => { if (e.RowIndex >= 0 && griglia.Columns[e.ColumnIndex].Name == Texts.dW()) { griglia.CurrentCell = griglia.Rows[e.RowIndex].Cells[Texts.dl()]; CartellaRichiesta?.Invoke(this, false); } };
    ContextMenuStrip menu = new ContextMenuStrip();
    menu.Items.Add(Texts.dy(), null, (_, _) => CartellaRichiesta?.Invoke(this, false));
    menu.Items.Add(Texts.dZ(), null, (_, _) => CartellaRichiesta?.Invoke(this, true));
    griglia.ContextMenuStrip = menu;
    // A right-click moves the current row as well, so the context menu acts on the clicked row
    // rather than the previous selection.
    griglia.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) griglia.CurrentCell = griglia.Rows[e.RowIndex].Cells[Texts.dl()]; };

    TitledPanel boxGriglia = new TitledPanel { Dock = DockStyle.Fill };
    boxGriglia.Controls.Add(griglia);

    anagrafica = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = Theme.CreateFont(9.5f), ForeColor = Theme.TextPrimary };
    dettaglio = new TitledPanel(Texts.dK(), Glifo.Documento) { Dock = DockStyle.Fill };
    dettaglio.Controls.Add(anagrafica);

    eventi = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
    GridStyling.StyleDataGridView(eventi);
    eventi.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
    eventi.RowTemplate.Height = 30;
    foreach ((string n, string h) in new[] { (Texts.dz(), Texts.E()), (Texts.Bu(), Texts.Bu()), (Texts.Bv(), Texts.Bv()), (Texts.BV(), Texts.BV()), (Texts.EA(), Texts.EA()), (Texts.Ea(), Texts.E()) })
      eventi.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, SortMode = DataGridViewColumnSortMode.NotSortable });
    eventi.Columns[Texts.dz()].Width = 26;
    GridStyling.AutoSizeColumns(eventi, new float[] { 0f, 13f, 11f, 26f, 50f, 4f });
    GridStyling.AddActionColumn(eventi, Texts.dz(), Texts.Ea());
    eventi.CellClick += (_, e) => { if (e.RowIndex >= 0 && eventi.Columns[e.ColumnIndex].Name == Texts.Ea() && eventi.Rows[e.RowIndex].Tag is CaseEvent link) DocumentoDaEventoRichiesto?.Invoke(this, link); };
    eventi.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && eventi.Rows[e.RowIndex].Tag is CaseEvent link) DocumentoDaEventoRichiesto?.Invoke(this, link); };
    TitledPanel boxEventi = new TitledPanel(Texts.EB(), Glifo.Calendario) { Dock = DockStyle.Fill };
    boxEventi.Controls.Add(eventi);

    GlyphButton scarica = new GlyphButton(Texts.Eb(), Glifo.Scarica) { Anchor = AnchorStyles.Top | AnchorStyles.Right };
    scarica.Click += (_, _) => ScaricaFascicoloRichiesto?.Invoke(this, EventArgs.Empty);
    boxEventi.Controls.Add(scarica);
    scarica.BringToFront();
    // The download button is placed by hand in the top-right corner, with DPI-scaled margins;
    // Math.Max keeps x at 0 or more when the panel is narrower than the button.
    void posizionaScarica() => scarica.Location = new Point(Math.Max(0, boxEventi.Width - scarica.Width - Theme.ScaleForDpi(boxEventi, 18f)), Theme.ScaleForDpi(boxEventi, 6f));
    boxEventi.Resize += (_, _) => posizionaScarica();
    scarica.SizeChanged += (_, _) => posizionaScarica();
    posizionaScarica();

    SplitContainer divisoreDettaglio = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.Background, SplitterWidth = 8 };
    divisoreDettaglio.Panel1.Controls.Add(dettaglio);
    divisoreDettaglio.Panel2.Controls.Add(boxEventi);
    SplitContainer divisore = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.Background, SplitterWidth = 8 };
    divisore.Panel1.Controls.Add(boxGriglia);
    divisore.Panel2.Controls.Add(divisoreDettaglio);
    Controls.Add(divisore);

    // Splitter distances are set on Load, once real sizes exist: 55% of the height for the grid
    // and 40% of the lower width for the summary.
    Load += (_, _) => {
      divisore.SplitterDistance = (int)(divisore.Height * 0.55);
      divisoreDettaglio.SplitterDistance = (int)(divisoreDettaglio.Width * 0.4);
    };

    // Every filter input recomputes RowFilter and the counts through Conta.
    cerca.Input.TextChanged += (_, _) => Conta();
    filtroCorte.SelectedIndexChanged += (_, _) => Conta();
    filtroOrd.SelectedIndexChanged += (_, _) => Conta();
    // With nothing bound yet, this shows the empty-selection placeholder.
    Dettaglio();
  }

  public void UpdateInterruptButtons(bool busy) {
    aggiorna.Enabled = !busy;
    interrompi.Visible = busy;
  }

  /// <summary>
  /// Invalidate repaints the grid so that the folder button predicate is evaluated again against
  /// the new set.
  /// </summary>
  public void RefreshFilter() {
    conCartella = JsonStorage.LoadCaseFolders().Where(kv => Directory.Exists(kv.Value)).Select(kv => kv.Key).ToHashSet();
    griglia.Invalidate();
  }

  /// <summary>
  /// The folder set, entries and read map are reloaded together, so NonLetto below uses fresh read
  /// stamps.
  /// </summary>
  public void ReloadCases() {
    RefreshFilter();
    List<CaseFile> tutti = JsonStorage.LoadEntries();
    novitaViste = JsonStorage.LoadStringMap();
    // For duplicate keys, the first entry in load order is kept.
    fascicoli = tutti.GroupBy(x => x.Chiave).ToDictionary(g => g.Key, g => g.First());
    // The court choice is captured before the combo box is cleared so that it can be restored
    // below.
    string sceltaCorte = filtroCorte.SelectedItem as string;
    // The grid is unbound and BeginLoadData is called, so rows are added without the grid reacting
    // to each one.
    griglia.DataSource = null;
    tabella.Rows.Clear();
    tabella.BeginLoadData();
    DateTime oggi = DateTime.Today;
    foreach (CaseFile fa in fascicoli.Values) {
      DataRow r = tabella.NewRow();
      r[Texts.dk()] = fa.Chiave;
      bool nov = NonLetto(fa);
      r[Texts.dL()] = nov;
      r[Texts.dO()] = nov ? Texts.Ec() : Texts.EC();
      r[Texts.dC()] = fa.CorteBreve;
      r[Texts.dl()] = fa.Rg;
      r[Texts.dD()] = fa.Registro;
      // A non-numeric number or year is stored as 0.
      r[Texts.dM()] = int.TryParse(fa.Numero, out int nr) ? nr : 0;
      r[Texts.dm()] = int.TryParse(fa.Anno, out int anno) ? anno : 0;
      r[Texts.dN()] = fa.Proponente;
      r[Texts.dn()] = fa.Resistente;
      r[Texts.Bx()] = fa.Stato;
      // The earliest activity dated today or later; if none exists, the cell stays DBNull.
      var aggiornamenti = fa.Attivita().Where(x => x.Data >= oggi).OrderBy(x => x.Data).FirstOrDefault();
      if (aggiornamenti is not null) r[Texts.@do()] = aggiornamenti.Data;
      DateTime? ultimoGiorno = null;
      string titolo = Texts.E();
      // Undated events are skipped and only strictly earlier dates are passed over, so on equal
      // dates the later event in the list wins. With events dated the 3rd, 5th and 5th, the title
      // comes from the third.
      foreach (CaseEvent ev in fa.Eventi) {
        if (ev.Giorno is not { } g) continue;
        if (ultimoGiorno != null && g < ultimoGiorno.Value) continue;
        ultimoGiorno = g;
        titolo = NormalizeTitle(ev.Descrizione);
      }
      if (ultimoGiorno != null) r[Texts.dp()] = ultimoGiorno.Value;
      r[Texts.dP()] = titolo;
      // If UltimaNovita does not parse, the cell stays DBNull.
      if (DateTime.TryParse(fa.UltimaNovita, out DateTime u)) r[Texts.dQ()] = u;
      string testi = fa.CorteBreve + Texts.bA() + fa.Corte + Texts.bA() + fa.Rg + Texts.bA() + fa.Parti;
      // The search column is stored upper-cased with the invariant culture, matching the
      // upper-cased words that Conta builds into the filter.
      r[Texts.dq()] = testi.ToUpperInvariant();
      tabella.Rows.Add(r);
    }

    tabella.EndLoadData();
    // The guard is reset before DataSource is set, so the binding that follows runs Abbellisci
    // again.
    ricaricaInCorso = false;
    griglia.DataSource = vista;
    filtroCorte.Items.Clear();
    filtroCorte.Items.Add(Texts.ED());
    // The combo box is rebuilt as a leading all-courts entry followed by the distinct short court
    // names in order. The previous choice comes back only if it still exists, and setting
    // SelectedItem may already trigger Conta.
    filtroCorte.Items.AddRange(fascicoli.Values.Select(x => x.CorteBreve).Distinct().Order().ToArray());
    filtroCorte.SelectedItem = sceltaCorte != null && filtroCorte.Items.Contains(sceltaCorte) ? sceltaCorte : Texts.ED();
    Conta();
  }

  public IEnumerable<CaseFile> Fascicoli => fascicoli.Values;

  /// <summary>
  /// The read map and the folder set are left untouched; Dettaglio finds no selection and shows the
  /// placeholder.
  /// </summary>
  public void ClearCases() {
    fascicoli = new Dictionary<string, CaseFile>();
    tabella.Rows.Clear();
    filtroCorte.Items.Clear();
    eventi.Rows.Clear();
    Dettaglio();
    Conta();
  }

  /// <summary>
  /// Two patterns are tried in order. The first keeps its group 1. The second splits group 2 once
  /// on a separator: a non-blank second part is kept after a pattern is stripped from it, otherwise
  /// a prefix is joined to group 1. A result with more than one character that is entirely upper
  /// case keeps its first character and lowercases the rest, so "RINVIO UDIENZA" becomes "Rinvio
  /// udienza".
  /// </summary>
  public static string NormalizeTitle(string testo) {
    Match m;
    string s;
    if ((m = Regex.Match(testo, Texts.Ed(), RegexOptions.IgnoreCase)).Success) s = m.Groups[1].Value;
    else if ((m = Regex.Match(testo, Texts.EE(), RegexOptions.IgnoreCase)).Success) {
      string[] via = m.Groups[2].Value.Split(Texts.BT(), 2);
      s = via.Length > 1 && via[1].Trim() != Texts.E() ? Regex.Replace(via[1], Texts.EF(), Texts.E(), RegexOptions.IgnoreCase) : Texts.Ee() + m.Groups[1].Value;
    } else s = testo;
    s = s.Trim();
    if (s.Length > 1 && s == s.ToUpper()) s = s[..1] + s[1..].ToLower();
    return s;
  }

  /// <summary>
  /// A case is unread when UltimaNovita is non-empty and ordinally greater than its stored stamp.
  /// Because the comparison is ordinal, it follows time order only as long as both strings use a
  /// format that sorts that way.
  /// </summary>
  private bool NonLetto(CaseFile x) => !string.IsNullOrEmpty(x.UltimaNovita) && string.CompareOrdinal(x.UltimaNovita, novitaViste.GetValueOrDefault(x.Chiave, Texts.E())) > 0;

  /// <summary>
  /// Eight data columns are hidden. Nine get a header, a fill weight and a display index in array
  /// order, two date columns get formats, and three switch to programmatic sorting so that header
  /// clicks go through the handler in the constructor.
  /// </summary>
  private void Abbellisci() {
    if (ricaricaInCorso) return;
    ricaricaInCorso = true;
    foreach (string n in new[] { Texts.dk(), Texts.dL(), Texts.dD(), Texts.dM(), Texts.dm(), Texts.dq(), Texts.Bx(), Texts.dp() })
      if (griglia.Columns[n] is { } c) c.Visible = false;
    (string nome, string intest, float peso)[] ampiezze = { (Texts.dQ(), Texts.Ef(), 62), (Texts.dC(), Texts.dC(), 82), (Texts.dl(), Texts.dD(), 58), (Texts.dN(), Texts.EG(), 118), (Texts.dn(), Texts.dn(), 112), (Texts.dO(), Texts.Bx(), 52), (Texts.@do(), Texts.Eg(), 68), (Texts.dP(), Texts.EH(), 105), (Texts.dW(), Texts.dw(), 58) };
    for (int i = 0; i < ampiezze.Length; i++)
      if (griglia.Columns[ampiezze[i].nome] is { } c) { c.HeaderText = ampiezze[i].intest; c.FillWeight = ampiezze[i].peso; c.DisplayIndex = i; }
    if (griglia.Columns[Texts.@do()] is { } data) data.DefaultCellStyle.Format = Texts.Eh();
    if (griglia.Columns[Texts.dQ()] is { } upd) upd.DefaultCellStyle.Format = Texts.CG();
    foreach (string n in new[] { Texts.dl(), Texts.dP(), Texts.dO() })
      if (griglia.Columns[n] is { } c) c.SortMode = DataGridViewColumnSortMode.Programmatic;
  }

  /// <summary>
  /// Some characters are removed from the upper-cased search text, which is then split on spaces;
  /// each word adds its own clause, so every word must match.
  /// </summary>
  private void Conta() {
    List<string> parti = new();
    foreach (string t in cerca.Input.Text.ToUpperInvariant().Replace(Texts.Bz(), Texts.E()).Replace(Texts.EI(), Texts.E()).Replace(Texts.Ei(), Texts.E()).Replace(Texts.Dd(), Texts.E()).Replace(Texts.EJ(), Texts.E()).Split(' ', StringSplitOptions.RemoveEmptyEntries))
      parti.Add(Texts.Ej() + t + Texts.EK());
    // Index 0 is the all-courts entry, so a court clause is added only for a real court; Bz
    // occurrences in the name are replaced by EL first.
    if (filtroCorte.SelectedIndex > 0)
      parti.Add(Texts.Ek() + ((string)filtroCorte.SelectedItem).Replace(Texts.Bz(), Texts.EL()) + Texts.Bz());
    switch (filtroOrd.SelectedIndex) {
      case 1: parti.Add(Texts.El()); break;
      case 2: parti.Add(Texts.EM()); break;
      case 3: parti.Add(Texts.Em()); break;
      case 4: parti.Add(Texts.EN()); break;
    }
    vista.RowFilter = string.Join(Texts.En(), parti);
    // Counted on the whole table, ignoring the current filter, using the same clause as option 1
    // of the second combo box.
    int conValore = tabella.Select(Texts.El()).Length;
    Conteggio = vista.Count + Texts.DI() + tabella.Rows.Count + Texts.EO();
    Riepilogo = tabella.Rows.Count + Texts.Eo() + conValore + Texts.EP();
    ConteggioCambiato?.Invoke(this, EventArgs.Empty);
  }

  public event EventHandler ConteggioCambiato;

  /// <summary>
  /// Returns null when there is no current row or the row's key is not in fascicoli.
  /// </summary>
  public CaseFile GetSelectedCase() => griglia.CurrentRow?.DataBoundItem is DataRowView drv && fascicoli.TryGetValue((string)drv[Texts.dk()], out CaseFile f) ? f : null;

  /// <summary>
  /// All filters are cleared first, each firing Conta, so the target row is in the view before the
  /// scan. If no row has the key, the selection is left unchanged.
  /// </summary>
  public void SelectCase(string chiave) {
    cerca.Input.Text = Texts.E();
    filtroCorte.SelectedIndex = filtroOrd.SelectedIndex = 0;
    foreach (DataGridViewRow riga in griglia.Rows)
      if (riga.DataBoundItem is DataRowView d && (string)d[Texts.dk()] == chiave) {
        griglia.CurrentCell = riga.Cells[Texts.dl()];
        riga.Selected = true;
        Dettaglio();
        notificaSel.Stop(); notificaSel.Start();
        break;
      }
  }

  // ---------- dettaglio ----------

  private void Dettaglio() {
    // Mono's grid raises SelectionChanged while the form is disposed, after the events grid lost its columns.
    if (Disposing || IsDisposed || eventi.ColumnCount == 0) return;
    // The rows are always cleared, so a missing selection leaves the events grid empty.
    eventi.Rows.Clear();
    if (GetSelectedCase() is not { } fa) {
      dettaglio.Text = Texts.dK();
      anagrafica.Text = Texts.Ep();
      return;
    }
    string ultimaLetta = novitaViste.GetValueOrDefault(fa.Chiave, Texts.E());
    dettaglio.Text = Texts.EQ() + fa.Rg + Texts.aJ() + fa.CorteBreve;
    // Stored detail lines are used when present; otherwise a summary is built from the individual
    // fields.
    List<string> riepilogo = fa.Dettaglio.Count > 0
      ? new List<string>(fa.Dettaglio)
      : new List<string> { Texts.Eq() + fa.Corte, fa.Rg + Texts.ER() + fa.Tipo + Texts.bx(), Texts.Er() + fa.Depositato, Texts.ES() + fa.Parti };
    riepilogo.Add(Texts.E());
    riepilogo.Add(Texts.ct() + fa.Stato);
    if (DateTime.TryParse(fa.Aggiornato, out DateTime au))
      riepilogo.Add(Texts.Es() + au.ToString(Texts.Eh()));
    anagrafica.Text = string.Join(Texts.k(), riepilogo);
    // Events are listed newest first, with undated ones last because they use MinValue. Equal
    // dates show the later list entry first because the original index breaks ties in descending
    // order.
    foreach ((CaseEvent ev, int ord) in fa.Eventi.Select((e, i) => (e, i)).OrderByDescending(x => x.e.Giorno ?? DateTime.MinValue).ThenByDescending(x => x.i)) {
      // An event counts as new when it was first seen after the case's read stamp; this uses the
      // same ordinal rule as NonLetto.
      bool nuovo = !string.IsNullOrEmpty(ev.PrimaVista) && string.CompareOrdinal(ev.PrimaVista, ultimaLetta) > 0;
      string a, b;
      string depositante = Texts.E();
      Match m;
      // Descriptions are sorted into two recognized patterns, which fill the type, text and filer
      // cells, or the whole description is put in the text cell.
      if ((m = Regex.Match(ev.Descrizione, Texts.ET())).Success) {
        a = Texts.Et();
        b = m.Groups[1].Value;
        depositante = m.Groups[2].Value;
      } else if ((m = Regex.Match(ev.Descrizione, Texts.EU())).Success) {
        a = Texts.@do();
        b = m.Groups[1].Value;
      } else { a = Texts.E(); b = ev.Descrizione; }
      bool scaricabile = HearingMatcher.IsHearingEvent(ev);
      DataGridViewRow r = eventi.Rows[eventi.Rows.Add(new object[] { nuovo ? Texts.Eu() : Texts.E(), ev.Data, a, depositante, b, scaricabile ? Texts.EV() : Texts.E() })];
      // Only rows for hearing events get a Tag, and both click handlers require one, so other rows
      // raise no document request.
      if (scaricabile) {
        r.Tag = ev;
        r.Cells[Texts.Ea()].ToolTipText = Texts.Ev();
      }
      if (a == Texts.@do()) r.DefaultCellStyle.ForeColor = Theme.LinkBlue;
      if (nuovo) { r.DefaultCellStyle.BackColor = Theme.HighlightBackground; r.DefaultCellStyle.Font = fNuovo; }
    }
    // Clearing the selection keeps the first row from looking selected after each rebuild.
    if (eventi.Rows.Count > 0) eventi.ClearSelection();
  }

  /// <summary>
  /// One bold font is shared by every highlighted new row instead of being created for each row.
  /// </summary>
  private readonly Font fNuovo = Theme.CreateFont(9.5f, FontStyle.Bold);

  /// <summary>
  /// Every given case gets the same current timestamp, and the whole map is saved before the table
  /// is updated.
  /// </summary>
  private void SegnaLetti(IEnumerable<CaseFile> fascicoliDaLeggere, bool timbraAggiornamento = false) {
    string adesso = DateTime.Now.ToString(Texts.EW());
    foreach (CaseFile fa in fascicoliDaLeggere) novitaViste[fa.Chiave] = adesso;
    JsonStorage.SaveStringMap(novitaViste);
    // si aggiorna la tabella in place
    foreach (DataRow r in tabella.Rows) {
      // Only rows whose unread flag actually changes are written, which limits grid updates.
      bool nov = NonLetto(fascicoli[(string)r[Texts.dk()]]);
      if ((bool)r[Texts.dL()] != nov) {
        r[Texts.dL()] = nov;
        r[Texts.dO()] = nov ? Texts.Ec() : Texts.EC();
      }
    }
    // A manual mark recounts the rows and rebuilds the detail pane, removing the new-event
    // highlighting. A timer mark skips both and reselects the case only if the selection has moved
    // away from it.
    if (!timbraAggiornamento) { Conta(); Dettaglio(); }
    else if (fascicoliDaLeggere.FirstOrDefault() is { } fa && GetSelectedCase()?.Chiave != fa.Chiave) SelectCase(fa.Chiave);
    griglia.Invalidate();
  }

  private static GlyphButton Btn(string testo, Glifo glifo, EventHandler click) {
    GlyphButton b = new GlyphButton(testo, glifo);
    b.Click += click;
    return b;
  }
}
