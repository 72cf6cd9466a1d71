/*
 * Shows the hearings of a set of case files in a read-only grid, sorted by date, with only today's
 * and later ones unless the checkbox asks for past ones too. SetItems, Refresh and the checkbox
 * all rebuild the grid through Populate. Each rebuild reads the stored map of synced events from
 * JsonStorage to fill the status column. Double-clicking a row raises FascicoloRichiesto with the
 * case key, and the export and sync buttons only raise their events, so the subscriber does the
 * actual work.
 */
using App.Resources;

namespace Agenda;

public sealed class ScheduleView : UserControl
{
	private readonly DataGridView grid = new DataGridView();

	private readonly CheckBox showPastCheckBox = new CheckBox
	{
		Text = Resources2.Texts.da(),
		AutoSize = true,
		Margin = new Padding(4, 10, 0, 0)
	};

	private readonly Label countLabel = new Label
	{
		AutoSize = true,
		Margin = new Padding(20, 11, 0, 0),
		Font = Theme.CreateFallbackFont(9.5f)
	};

	/// <summary>
	/// Kept as the caller's sequence and enumerated again on every Populate.
	/// </summary>
	private IEnumerable<CaseFile> files = Array.Empty<CaseFile>();

	public event EventHandler<string>? FascicoloRichiesto;

	public event EventHandler? EsportaRichiesto;

	public event EventHandler? SincronizzaRichiesto;

	public ScheduleView()
	{
		Dock = DockStyle.Fill;
		BackColor = Theme.Background;
		grid.Dock = DockStyle.Fill;
		grid.ReadOnly = true;
		grid.AllowUserToAddRows = false;
		grid.AllowUserToDeleteRows = false;
		grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		grid.MultiSelect = false;
		GridStyling.StyleDataGridView(grid);
		string[] columnNames = new string[9]
		{
			Resources2.Texts.dB(),
			Resources2.Texts.Bu(),
			Resources2.Texts.db(),
			Resources2.Texts.dC(),
			Resources2.Texts.dc(),
			Resources2.Texts.dD(),
			Resources2.Texts.dd(),
			Resources2.Texts.dE(),
			Resources2.Texts.de()
		};
		foreach (string text in columnNames)
		{
			grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = text,
				HeaderText = text,
				SortMode = DataGridViewColumnSortMode.NotSortable
			});
		}
		grid.Columns[Resources2.Texts.dB()].ToolTipText = Resources2.Texts.dF();
		GridStyling.AddIconColumn(grid, Resources2.Texts.dB());
		// Nine widths, one for each column, in the same order as columnNames.
		GridStyling.AutoSizeColumns(grid, new float[] { 55f, 110f, 50f, 150f, 40f, 120f, 340f, 180f, 210f });
		grid.CellDoubleClick += OnCellDoubleClick;
		showPastCheckBox.CheckedChanged += OnShowPastChanged;
		FlowLayoutPanel toolbar = new FlowLayoutPanel
		{
			Dock = DockStyle.Top,
			AutoSize = true,
			Padding = new Padding(4, 2, 4, 8),
			BackColor = Theme.Background
		};
		GlyphButton exportButton = new GlyphButton(Resources2.Texts.df(), PttStile.Glifo.Calendario)
		{
			Margin = new Padding(24, 4, 0, 0)
		};
		exportButton.Click += OnExportClick;
		GlyphButton syncButton = new GlyphButton(Resources2.Texts.dG(), PttStile.Glifo.Google)
		{
			IsPrimary = true,
			Margin = new Padding(8, 4, 0, 0)
		};
		syncButton.Click += OnSyncClick;
		toolbar.Controls.AddRange(new Control[5]
		{
			showPastCheckBox,
			countLabel,
			new Label
			{
				Text = Resources2.Texts.dg(),
				AutoSize = true,
				ForeColor = Theme.TextMuted,
				Margin = new Padding(20, 11, 0, 0)
			},
			exportButton,
			syncButton
		});
		TitledPanel card = new TitledPanel
		{
			Dock = DockStyle.Fill
		};
		card.Controls.Add(grid);
		base.Controls.Add(card);
		base.Controls.Add(toolbar);
	}

	public void SetItems(IEnumerable<CaseFile> items)
	{
		files = items;
		Populate();
	}

	/// <summary>
	/// Hides Control.Refresh with new, so a call made through a Control reference runs the base
	/// repaint instead of this rebuild.
	/// </summary>
	public new void Refresh()
	{
		Populate();
	}

	private void Populate()
	{
		DateTime today = DateTime.Today;
		// Data is compared with today at midnight, so a hearing at 09:00 today still passes the
		// filter even when past hearings are hidden.
		List<CaseHearing> list = [.. from hearing in files.SelectMany((CaseFile file) => file.Attivita())
			where showPastCheckBox.Checked || hearing.Data >= today
			orderby hearing.Data
			select hearing];
		// The map is read from storage on each rebuild, with an empty dictionary as the default. A
		// hearing counts as synced when its key from HearingTools.BuildEventId is in the map.
		Dictionary<string, string> synced = JsonStorage.Load(Resources2.Texts.dH(), new Dictionary<string, string>());
		grid.Rows.Clear();
		foreach (CaseHearing item in list)
		{
			CaseFile fascicolo = item.Fascicolo;
			string status = (synced.ContainsKey(HearingTools.BuildEventId(fascicolo, item.Data)) ? Resources2.Texts.dh() : Resources2.Texts.E());
			// Hearings without ConOra get the E() text in place of a formatted time.
			string time = item.ConOra ? item.Data.ToString(Resources2.Texts.di()) : Resources2.Texts.E();
			DataGridViewRow row = grid.Rows[grid.Rows.Add(
				status,
				item.Data.ToString(Resources2.Texts.dI()),
				time,
				fascicolo.CorteBreve,
				item.Sezione,
				fascicolo.Rg,
				fascicolo.Parti,
				item.Discussione,
				item.Esito)];
			// Tag carries the case key, which OnCellDoubleClick hands to FascicoloRichiesto.
			row.Tag = fascicolo.Chiave;
			if (item.Data.Date == today)
			{
				row.DefaultCellStyle.BackColor = Theme.WarningBackground;
			}
			else if (item.Data < today)
			{
				row.DefaultCellStyle.ForeColor = Theme.TextMuted;
			}
		}
		if (grid.Rows.Count > 0)
		{
			grid.ClearSelection();
		}
		countLabel.Text = $"{list.Count}{Resources2.Texts.dJ()}";
	}

	private void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs args)
	{
		// RowIndex is -1 when the column header is double-clicked, so that case is ignored.
		if (args.RowIndex >= 0 && grid.Rows[args.RowIndex].Tag is string key)
		{
			FascicoloRichiesto?.Invoke(this, key);
		}
	}

	private void OnShowPastChanged(object? sender, EventArgs args)
	{
		Populate();
	}

	private void OnExportClick(object? sender, EventArgs args)
	{
		EsportaRichiesto?.Invoke(this, EventArgs.Empty);
	}

	private void OnSyncClick(object? sender, EventArgs args)
	{
		SincronizzaRichiesto?.Invoke(this, EventArgs.Empty);
	}
}
