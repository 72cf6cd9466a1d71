/*
 * Lists a case file's documents in a grid and lets the user download them into the case folder,
 * open them in a viewer, or open files already linked to them. The constructor builds the grid,
 * restores each row's linked file from the nested JSON map, can highlight rows matching a hearing
 * filter, and wires buttons that put document ids into a FIFO queue. ProcessQueueAsync downloads
 * the queued documents one at a time, writes each result path back to the map and updates the row
 * through SetRowState, which keeps the linked path in the status cell's Tag. The busy flag is
 * shared by the queue loop and the viewer in OpenDocumentAsync, so neither starts while the other
 * runs; when the viewer ends it restarts the queue if ids are waiting. The case folder may stay
 * null until the user links one through the linkFolder callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;
using Texts = Resources2.Texts;

namespace Agenda
{
    /// <summary>
    /// Per-document state lives on the grid rows themselves: the row Tag holds the document id and
    /// the status cell's Tag holds the linked file path, read back by every handler.
    /// </summary>
    public sealed class DocumentsForm : Form
    {

        private readonly DocumentService documentService;
        private readonly CaseFile caseFile;
        private readonly AgendaSettings settings;
        /// <summary>
        /// Called before a download when the case access check fails and once more as recovery
        /// after a failed first download attempt; also handed on to the viewer.
        /// </summary>
        private readonly Func<Task> reopenCase;

        private readonly DataGridView grid = new DataGridView();
        private readonly Label statusLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        private readonly Label folderLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            AutoEllipsis = true,
            Font = Theme.CreateFallbackFont(11.5f),
            ForeColor = Theme.PrimaryDark,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };

        /// <summary>
        /// Filled once in the constructor with one row per document id; EnqueueDocuments and
        /// OpenDocumentAsync index it directly, so ids passed to them must come from documentsById.
        /// </summary>
        private readonly Dictionary<string, DataGridViewRow> rowsById = new Dictionary<string, DataGridViewRow>();

        /// <summary>
        /// Built by grouping docs on Id and keeping the first of each group, so ids A, B, A give
        /// two entries and two grid rows.
        /// </summary>
        private readonly Dictionary<string, Document> documentsById;

        /// <summary>
        /// Pending download ids in FIFO order; EnqueueDocuments skips ids already in it, and only
        /// ProcessQueueAsync dequeues.
        /// </summary>
        private readonly Queue<string> queue = new Queue<string>();

        /// <summary>
        /// Null until a folder is linked through the folder button or EnsureCaseFolder;
        /// GetDocumentsFolder derives the download folder from it.
        /// </summary>
        private string caseFolder;
        /// <summary>
        /// Takes an owner window and a flag (true from the folder button, false from
        /// EnsureCaseFolder) and returns the chosen folder, or null when nothing was chosen, in
        /// which case callers keep the current folder.
        /// </summary>
        private readonly Func<IWin32Window, bool, string> linkFolder;
        private readonly string agenda;

        /// <summary>
        /// When it differs from Texts.E(), UpdateStatus shows it instead of the computed document
        /// count text; the filter and single-row branches of the constructor set it.
        /// </summary>
        private string statusMessage = Texts.E();

        /// <summary>
        /// True while the queue loop or the viewer is running; it also makes FormClosing ask for
        /// confirmation.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Set on FormClosed; the queue loop stops at its next iteration and SetRowState ignores
        /// calls, so async continuations that finish late leave the rows alone.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Filled only when the hearing filter matches exactly one document that has no existing
        /// linked file while a case folder is set; the ids are queued in the Shown handler, after
        /// the form is visible.
        /// </summary>
        private readonly List<string> pendingOnShow = new List<string>();

        private const string PreviewPlaceholder = "anteprima in preparazione...";

        internal const string PttActionHint = "Il PTT chiede un'azione nella scheda Accesso PTT";

        private readonly ToolTip toolTip = new ToolTip();

        /// <summary>
        /// soloRiga only changes the title and status text and filtro only highlights and picks the
        /// initial message; both can be given, and soloRiga's message then wins because it is set
        /// later.
        /// </summary>
        public DocumentsForm(
            DocumentService servizio,
            CaseFile fascicolo,
            List<Document> docs,
            string cartellaPratica,
            string agenda,
            AgendaSettings impostazioni,
            CaseEvent filtro,
            Func<Task> riapriFascicolo,
            Func<IWin32Window, bool, string> collega,
            CaseEvent soloRiga = null)
        {
            this.documentService = servizio;
            this.caseFile = fascicolo;
            this.settings = impostazioni;
            this.reopenCase = riapriFascicolo;
            this.caseFolder = cartellaPratica;
            this.linkFolder = collega;
            this.agenda = agenda;

            documentsById = docs.GroupBy(v => v.Id).ToDictionary(v => v.Key, v => v.First());

            Text = Texts.Bs() + fascicolo.Rg + Texts.BT() + fascicolo.CorteBreve;
            Size = new System.Drawing.Size(1180, 660);
            StartPosition = FormStartPosition.CenterParent;

            Theme.ApplyFormStyle(this);

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = System.Drawing.Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;

            GridStyling.StyleDataGridView(grid);
            #region Colonne

            #region Selezione

            // Width follows the DPI scale, e.g. a scale of 1.5 gives 40 × 1.5 = 60 pixels.
            grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = Texts.Bt(),
                HeaderText = Texts.E(),
                Width = (int)(40 * Theme.GetDpiScale(grid)),
                Resizable = DataGridViewTriState.False,
                DefaultCellStyle =
                {
                    Padding = Padding.Empty,
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                },
            });

            #endregion

            #region Anteprima

            // Its icon, set by SetRowState, shows whether the row is linked, downloadable or busy;
            // clicking it goes through OpenRowAsync.
            grid.Columns.Add(new DataGridViewImageColumn
            {
                Name = Texts.BU(),
                HeaderText = Texts.E(),
                Width = 44,
                ReadOnly = true,
                ImageLayout = DataGridViewImageCellLayout.Normal,
            });

            #endregion

            // Name, header and width of each text column, appended in this order after the
            // selection and preview columns; the Texts.Bx column holds the row status and its Tag
            // the linked path.
            var cs = new[]
            {
                (n: Texts.Bu(), h: Texts.Bu(), w: 85),
                (n: Texts.BV(), h: Texts.BV(), w: 100),
                (n: Texts.Bv(), h: Texts.BW(), w: 250),
                (n: Texts.Bw(), h: Texts.BX(), w: 380),
                (n: Texts.Bx(), h: Texts.Bx(), w: 200),
            };

            foreach (var (n, h, w) in cs)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = n,
                    HeaderText = h,
                    Width = w,
                    ReadOnly = true,
                });
            }

            grid.Columns[Texts.Bw()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // Inserting at index 2 places the badge column right after the preview column in
            // collection order, so row values must be supplied in that order; clicking it always
            // opens the viewer.
            grid.Columns.Insert(2, new DataGridViewTextBoxColumn
            {
                Name = Texts.BY(),
                HeaderText = Texts.BY(),
                Width = 96,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            GridStyling.AddBadgeColumn(grid, Texts.BY(), PttStile.Glifo.Documento, Texts.By());

            // Only the display order changes: the preview column is shown last while its
            // collection index, used for row values, stays 1.
            grid.Columns[Texts.BU()].DisplayIndex = grid.Columns.Count - 1;

            #endregion

            // A case key missing from the stored map gives an empty map, so every row starts
            // unlinked.
            var linkedPaths = JsonStorage.LoadNestedMap().GetValueOrDefault(fascicolo.Chiave) ?? new Dictionary<string, string>();

            foreach (var doc in documentsById.Values)
            {
                // Values follow the collection order: unchecked selection, download icon, empty
                // badge cell, the four document fields, and a status that SetRowState overwrites
                // right after.
                var row = grid.Rows[grid.Rows.Add(false, IconFactory.DownloadIcon, Texts.E(), doc.Data, doc.Parte, doc.Tipo, doc.NomeFile, Texts.E())];
                row.Tag = doc.Id;
                rowsById[doc.Id] = row;

                // A saved link is restored only if the file still exists; a stale path leaves the
                // row unlinked with an empty path.
                if (linkedPaths.TryGetValue(doc.Id, out string legato) && File.Exists(legato))
                {
                    SetRowState(doc.Id, Texts.BZ(), legato);
                }
                else
                {
                    SetRowState(doc.Id, Texts.E(), Texts.E());
                }
            }

            if (filtro != null)
            {
                // Matching rows get a pale yellow background and a bold font, and the match count
                // picks one of three status messages.
                var trovati = HearingMatcher.FindMatchingEntries(documentsById.Values, filtro);

                foreach (var r in trovati)
                {
                    rowsById[r.Id].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(0xFF, 0xF5, 0xC8);
                    rowsById[r.Id].DefaultCellStyle.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
                }

                var etichetta = Texts.Bz() + filtro.Data + Texts.bA() + filtro.Descrizione + Texts.Bz();
                var count = trovati.Count;
                statusMessage = count switch
                {
                    0 => Texts.ba() + etichetta + Texts.bB(),
                    1 => Texts.bb() + etichetta + Texts.bC(),
                    _ => count + Texts.bc() + etichetta + Texts.bD(),
                };

                // With exactly one match: without a case folder only the message changes; with a
                // folder but no existing linked file the document is queued once the form is
                // shown; with an existing file the message names that file.
                if (count == 1)
                {
                    var legato = rowsById[trovati[0].Id].Cells[Texts.Bx()].Tag as string;

                    if (cartellaPratica == null)
                    {
                        statusMessage = Texts.bb() + etichetta + Texts.bd();
                    }
                    else if (string.IsNullOrEmpty(legato) || !File.Exists(legato))
                    {
                        pendingOnShow.Add(trovati[0].Id);
                    }
                    else
                    {
                        statusMessage = Texts.bE() + Path.GetFileName(legato) + Texts.be();
                    }
                }

                // Lowest grid index among the matches, or -1 when none; on Shown the grid scrolls
                // to leave up to two rows above it, e.g. index 10 gives first row 8, index 1 gives
                // 0.
                var min = trovati.Select(r => rowsById[r.Id].Index).DefaultIfEmpty(-1).Min();
                if (min >= 0)
                {
                    Shown += (s, e) => grid.FirstDisplayedScrollingRowIndex = Math.Max(0, min - 2);
                }
            }

            // Header clicks come with RowIndex -1 and are ignored; a preview click opens the
            // linked file or downloads, while a badge click always opens the viewer.
            grid.CellClick += async (o, ev) =>
            {
                if (ev.RowIndex < 0)
                {
                    return;
                }

                if (grid.Columns[ev.ColumnIndex].Name == Texts.BU())
                {
                    await OpenRowAsync(grid.Rows[ev.RowIndex]);
                }

                if (grid.Columns[ev.ColumnIndex].Name == Texts.BY())
                {
                    await OpenDocumentAsync((string)grid.Rows[ev.RowIndex].Tag);
                }
            };

            // The selection, preview and badge columns are skipped because their single clicks
            // already act; on other cells an existing linked file is opened directly, otherwise
            // the viewer is opened.
            grid.CellDoubleClick += async (o, ev) =>
            {
                if (ev.RowIndex < 0)
                {
                    return;
                }

                if (grid.Columns[ev.ColumnIndex].Name == Texts.Bt() || grid.Columns[ev.ColumnIndex].Name == Texts.BU() || grid.Columns[ev.ColumnIndex].Name == Texts.BY())
                {
                    return;
                }

                var r = grid.Rows[ev.RowIndex];
                var legato = r.Cells[Texts.Bx()].Tag as string;

                if (!string.IsNullOrEmpty(legato) && File.Exists(legato))
                {
                    await OpenRowAsync(r);
                    return;
                }

                await OpenDocumentAsync((string)r.Tag);
            };

            // Shows the hand cursor only over preview cells of data rows.
            grid.CellMouseEnter += (o, ev) => grid.Cursor =
                ev.RowIndex >= 0 && grid.Columns[ev.ColumnIndex].Name == Texts.BU() ? Cursors.Hand : Cursors.Default;

            #region Pane superiore

            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                Padding = new Padding(10, 8, 10, 8),
            };

            // The label depends on whether a case folder was passed in; after a successful link it
            // switches to Texts.bF().
            GlyphButton folderButton = new GlyphButton(

                              cartellaPratica == null ? Texts.bf() : Texts.bF(),

                          PttStile.Glifo.Cartella

                      )
            {
                Dock = DockStyle.Right,
            };
            // A cancelled pick changes nothing; otherwise the new folder replaces the old one and
            // both labels are refreshed.
            folderButton.Click += (s, ev) =>
            {
                var v = linkFolder(this, true);
                if (v == null)
                {
                    return;
                }

                caseFolder = v;
                folderButton.Text = Texts.bF();
                UpdateStatus(this.agenda);
            };

            // Docking is laid out from the last added control backwards, so the button takes the
            // right edge first, the folder label the bottom, and the status label fills what
            // remains.
            topPanel.Controls.Add(statusLabel);
            topPanel.Controls.Add(folderLabel);
            topPanel.Controls.Add(folderButton);

            UpdateStatus(this.agenda);

            #endregion

            #region Pane inferiore

            var bottomPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(8),
            };

            // Queues every row whose status equals Texts.E() or starts with Texts.GR(); the folder
            // is asked for only when at least one row qualifies.
            bottomPanel.Controls.Add(CreateButton(

                              Texts.bG(),

                          PttStile.Glifo.Scarica,

                          (s, ev) =>
                          {
                              var ids = grid.Rows.Cast<DataGridViewRow>()
                              .Where(r =>
                              {
                                  // A null status value counts as Texts.E().
                                  var stato = (string)(r.Cells[Texts.Bx()].Value ?? Texts.E());
                                  return stato == Texts.E() || stato.StartsWith(Texts.GR());
                              })
                              .Select(r => (string)r.Tag)
                              .ToList();

                              if (ids.Count == 0)
                              {
                                  MessageBox.Show(
                                      this,
                                      Texts.lj(),
                                      Text
                                  );

                                  return;
                              }

                              // If no folder exists and the user cancels the pick, nothing is
                              // queued.
                              if (!EnsureCaseFolder(this))
                              {
                                  return;
                              }

                              EnqueueDocuments(ids);
                          },

                          true

                      ));

            bottomPanel.Controls.Add(CreateButton(

                              Texts.bg(),

                          PttStile.Glifo.Scarica,

                          (s, ev) =>
                          {
                              // Commits a pending checkbox edit so a box ticked just before the
                              // click is counted.
                              grid.EndEdit();

                              var rows = grid.Rows.Cast<DataGridViewRow>()
                              .Where(r => r.Cells[Texts.Bt()].Value is bool selected && selected)
                              .ToList();

                              if (rows.Count == 0)
                              {
                                  MessageBox.Show(
                                      this,
                                      Texts.lK(),
                                      Text
                                  );

                                  return;
                              }

                              if (!EnsureCaseFolder(this))
                              {
                                  return;
                              }

                              EnqueueDocuments(rows.Select(v => (string)v.Tag));

                              // Ticks are cleared only after the rows have been queued; an early
                              // return keeps them.
                              foreach (var r in rows)
                              {
                                  r.Cells[Texts.Bt()].Value = false;
                              }
                          }
                      ));

            bottomPanel.Controls.Add(CreateButton(

                              Texts.bH(),

                          PttStile.Glifo.TuttiLetti,

                          (s, ev) =>
                          {
                              foreach (DataGridViewRow r in grid.Rows)
                              {
                                  // Ticks exactly the rows whose status equals Texts.E() and
                                  // unticks all others.
                                  r.Cells[Texts.Bt()].Value = ((string)(r.Cells[Texts.Bx()].Value ?? Texts.E()) == Texts.E());
                              }
                          }
                      ));

            bottomPanel.Controls.Add(CreateButton(

                              Texts.bh(),

                          PttStile.Glifo.Nessuno,

                          (s, ev) =>
                          {
                              foreach (DataGridViewRow r in grid.Rows)
                              {
                                  r.Cells[Texts.Bt()].Value = false;
                              }
                          }
                      ));

            // Opens the download subfolder when it exists, otherwise the case folder itself;
            // without any case folder only a message is shown.
            bottomPanel.Controls.Add(CreateButton(

                              Texts.bI(),

                          PttStile.Glifo.Cartella,

                          (s, ev) =>
                          {
                              if (caseFolder == null)
                              {
                                  MessageBox.Show(
                                      this,
                                      Texts.lk(),
                                      Text
                                  );

                                  return;
                              }

                              var disco = GetDocumentsFolder();
                              if (!Directory.Exists(disco))
                              {
                                  disco = caseFolder;
                              }

                              Process.Start(
                                  new ProcessStartInfo(
                                      Texts.CO(),
                                      Texts.Co() + disco + Texts.Co())
                                  {
                                      UseShellExecute = true,
                                  }
                              );
                          }
                      ));
            bottomPanel.Controls.Add(CreateButton(

                              Texts.ak(),

                          PttStile.Glifo.Nessuno,

                          (s, ev) =>
                          {
                              Close();
                          }
                      ));

            #endregion

            // Applied after the filter branch, so it overrides any filter message; UpdateStatus
            // runs again because the earlier call used the previous message.
            if (soloRiga != null)
            {
                Text = Texts.bi() + soloRiga.Data + Texts.BT() + fascicolo.Rg;
                statusMessage = documentsById.Count + Texts.bJ() + soloRiga.Data + Texts.bA() + soloRiga.Descrizione + Texts.bj();
                UpdateStatus(this.agenda);
            }

            // The fill control is added first so that it docks last, taking the space left by the
            // top and bottom panels.
            Controls.Add(grid);
            Controls.Add(topPanel);
            Controls.Add(bottomPanel);

            Shown += (s, e) => Activate();

            // Starts the download held back by the single-match filter case.
            Shown += (s, e) =>
            {
                if (pendingOnShow.Count > 0)
                {
                    EnqueueDocuments(pendingOnShow);
                }
            };

            // While busy, any answer but Yes cancels closing; after Yes, pending async work ends
            // when it next checks the closed flag.
            FormClosing += (s, ev) =>
            {
                if (busy && MessageBox.Show(
                           this,
                           Texts.lL(),
                           Text,
                           MessageBoxButtons.YesNo
                       ) != DialogResult.Yes)
                {
                    ev.Cancel = true;
                }
            };

            FormClosed += (s, e) => closed = true;
        }

        #region Stato

        /// <summary>
        /// Null while no case folder is linked; otherwise the subfolder derived from the case
        /// folder and settings.
        /// </summary>
        private string GetDocumentsFolder()
        {
            return caseFolder == null ? null : FolderPicker.CombineSubfolder(caseFolder, settings);
        }

        /// <summary>
        /// Returns true at once when a folder exists; otherwise asks through linkFolder and returns
        /// false on cancel, leaving caseFolder null. The status refresh is skipped after closing
        /// because the viewer can call this through its folder callback.
        /// </summary>
        private bool EnsureCaseFolder(IWin32Window owner)
        {
            if (caseFolder != null)
            {
                return true;
            }

            var folder = linkFolder(owner, false);
            if (folder == null)
            {
                return false;
            }

            caseFolder = folder;
            if (!closed)
            {
                UpdateStatus(agenda);
            }

            return true;
        }

        /// <summary>
        /// The agenda suffix is added only when agendaText differs from Texts.E(); without a status
        /// message the count text is used, e.g. 12 documents and a linked folder give 12 followed
        /// by Texts.bL().
        /// </summary>
        private void UpdateStatus(string agendaText)
        {
            var suffix = agendaText == Texts.E() ? Texts.E() : Texts.bK() + agendaText + Texts.bk();

            var text = statusMessage != Texts.E()
                ? statusMessage
                : caseFolder != null
                    ? documentsById.Count + Texts.bL()
                    : documentsById.Count + Texts.bl();
            statusLabel.Text = text + suffix;

            var folder = GetDocumentsFolder();
            folderLabel.Text = folder == null ? Texts.bm() : Texts.bM() + folder;

            // The full path goes in the tooltip because the label may truncate it with an
            // ellipsis.
            toolTip.SetToolTip(folderLabel, folder ?? Texts.E());
        }

        /// <summary>
        /// The state key picks the status text, preview icon and text colour, and path always
        /// replaces the status cell's Tag; ids not in the grid, or calls after closing, are
        /// ignored.
        /// </summary>
        private void SetRowState(string id, string state, string path)
        {
            if (closed || IsDisposed || !rowsById.TryGetValue(id, out var r))
            {
                return;
            }

            var statusCell = r.Cells[Texts.Bx()];
            statusCell.Tag = path;

            var previewCell = r.Cells[Texts.BU()];

            switch (state)
            {
                case "":
                    statusCell.Value = Texts.E();
                    previewCell.Value = IconFactory.DownloadIcon;
                    previewCell.ToolTipText = Texts.bo();
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                    break;

                // The queued, downloading and opening states keep whatever tooltip the preview
                // cell already had.
                case var queued when queued == Texts.bN():
                    statusCell.Value = Texts.bP();
                    previewCell.Value = IconFactory.EmptyIcon;
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.DimGray;
                    break;

                case var running when running == Texts.bn():
                    statusCell.Value = Texts.bp();
                    previewCell.Value = IconFactory.EmptyIcon;
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(0, 90, 160);
                    break;

                case var opening when opening == Texts.bO():
                    statusCell.Value = Texts.bQ();
                    previewCell.Value = IconFactory.EmptyIcon;
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(0, 90, 160);
                    break;

                case var linked when linked == Texts.BZ():
                    statusCell.Value = Texts.bq() + Path.GetFileName(path);
                    previewCell.Value = IconFactory.CheckIcon;
                    previewCell.ToolTipText = Texts.bR();
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(30, 120, 50);
                    break;

                // Any other state is shown as error text in red with the download icon back, so
                // the row can be retried.
                default:
                    statusCell.Value = state;
                    previewCell.Value = IconFactory.DownloadIcon;
                    previewCell.ToolTipText = Texts.br();
                    r.DefaultCellStyle.ForeColor = System.Drawing.Color.Firebrick;
                    break;
            }
        }

        #endregion

        #region Azioni

        /// <summary>
        /// Refuses to run while the queue or another viewer holds busy; otherwise it holds busy for
        /// the whole viewer session.
        /// </summary>
        private async Task OpenDocumentAsync(string id)
        {
            if (busy)
            {
                MessageBox.Show(
                    this,
                    Texts.ll(),
                    Text);

                return;
            }

            busy = true;

            var path = rowsById[id].Cells[Texts.Bx()].Tag as string;

            var alreadyLinked = !string.IsNullOrEmpty(path) && File.Exists(path);
            if (!alreadyLinked)
            {
                // Only unlinked rows show the opening state; a linked row keeps its file display.
                SetRowState(id, Texts.bO(), Texts.E());
            }

            try
            {
                await DocumentViewForm.ShowViewerAsync(
                    this,
                    documentService,
                    caseFile,
                    documentsById[id],
                    owner =>
                    {
                        // With an owner the callback may ask for a folder and returns null on
                        // cancel; with a null owner it just returns the current folder, which may
                        // be null.
                        if (owner != null && !EnsureCaseFolder(owner))
                        {
                            return null;
                        }

                        return GetDocumentsFolder();
                    },
                    settings,
                    reopenCase,
                    saved => SetRowState(id, Texts.BZ(), saved)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Texts.lM(), ex, false);

                if (!alreadyLinked)
                {
                    // Only the first line of the exception message goes into the status cell.
                    SetRowState(id, Texts.lm() + ex.Message.Split('\n')[0], Texts.E());
                }

                var owner = DocumentViewForm.ResolveOwner(this);

                // Without a resolved owner the message box is shown without a parent window.
                if (owner == null)
                {
                    MessageBox.Show(Texts.lN() + ex.Message, Texts.H());
                }
                else
                {
                    MessageBox.Show(owner, Texts.lN() + ex.Message, Texts.H());
                }
            }
            finally
            {
                busy = false;

                // Resets the row only if it still shows the opening text, so a state the viewer
                // set (linked) or the error above is kept.
                if (!alreadyLinked && !closed && (string)rowsById[id].Cells[Texts.Bx()].Value == Texts.bQ())
                {
                    SetRowState(id, Texts.E(), Texts.E());
                }

                // Ids queued while the viewer was busy found the queue loop stopped: it starts now.
                if (queue.Count > 0)
                {
                    _ = ProcessQueueAsync();
                }
            }
        }

        /// <summary>
        /// An existing linked file opens with its shell handler; without a case folder the viewer
        /// is used; otherwise the document is queued for download.
        /// </summary>
        private async Task OpenRowAsync(DataGridViewRow row)
        {
            var path = row.Cells[Texts.Bx()].Tag as string;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return;
            }

            if (caseFolder == null)
            {
                await OpenDocumentAsync((string)row.Tag);

                return;
            }

            EnqueueDocuments(new[] { (string)row.Tag });
        }

        /// <summary>
        /// Skips ids whose status text starts with Texts.bS() or that are already queued, so
        /// repeated clicks do not download twice.
        /// </summary>
        private void EnqueueDocuments(IEnumerable<string> ids)
        {
            foreach (var id in ids)
            {
                if (!((string)(rowsById[id].Cells[Texts.Bx()].Value ?? Texts.E())).StartsWith(Texts.bS()) &&
                    !queue.Contains(id))
                {
                    queue.Enqueue(id);
                    SetRowState(id, Texts.bN(), Texts.E());
                }
            }

            // Fire-and-forget. ProcessQueueAsync catches each download's exceptions itself. If it
            // is already running, it returns at once and its loop picks up the new ids; if the
            // viewer holds busy, OpenDocumentAsync starts it when it ends.
            _ = ProcessQueueAsync();
        }

        /// <summary>
        /// Returns at once when busy, so at most one loop runs; the loop itself drains any ids
        /// added while it awaits.
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            if (busy)
            {
                return;
            }

            busy = true;

            try
            {
                // After closing, the loop stops and the remaining ids stay in the queue.
                while (queue.Count > 0 && !closed)
                {
                    var id = queue.Dequeue();
                    SetRowState(id, Texts.bn(), Texts.E());

                    try
                    {
                        var folder = GetDocumentsFolder();
                        // A missing folder becomes a per-document failure caught below, and the
                        // loop moves on to the next id.
                        if (folder == null)
                        {
                            throw new InvalidOperationException(Texts.ln());
                        }

                        if (!await documentService.CheckCaseAccessAsync(caseFile.Numero, caseFile.Anno).ConfigureAwait(true))
                        {
                            await reopenCase().ConfigureAwait(true);
                        }

                        ConvertedDocument result;

                        // Any other failure of the first attempt reopens the case and retries
                        // once; a failure of the retry goes to the outer catch.
                        try
                        {
                            result = await documentService.DownloadAsync(documentsById[id], folder, settings.ModoNome).ConfigureAwait(true);
                        }
                        // Rinunciare alla scelta del modo non e' un'anomalia: il ripiego
                        // automatico eseguirebbe proprio quell'azione, allungata da un
                        // secondo tentativo.
                        catch (InvalidOperationException ex) when (ex.Message.StartsWith(Texts.lO()))
                        {
                            throw;
                        }
                        catch
                        {
                            await reopenCase().ConfigureAwait(true);

                            result = await documentService.DownloadAsync(documentsById[id], folder, settings.ModoNome).ConfigureAwait(true);
                        }

                        // The map is reloaded from storage before each write, so only this case's
                        // entry for this id changes and other stored links are kept.
                        var map = JsonStorage.LoadNestedMap();
                        if (!map.TryGetValue(caseFile.Chiave, out var links))
                        {
                            map[caseFile.Chiave] = links = new Dictionary<string, string>();
                        }

                        links[id] = result.Percorso;
                        JsonStorage.SaveNestedMap(map);
                        SetRowState(id, Texts.BZ(), result.Percorso);
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportException(Texts.fd(), ex, false);
                        SetRowState(id, Texts.lm() + ex.Message.Split('\n')[0], Texts.E());
                    }

                    // Waits 400 ms after each document, failed ones included, before taking the
                    // next.
                    await Task.Delay(400).ConfigureAwait(true);
                }
            }
            finally
            {
                busy = false;
            }
        }

        #endregion

        #region Factory

        /// <summary>
        /// Buttons are not kept in fields; their handlers reach the form through the closures
        /// passed as onClick.
        /// </summary>
        private static GlyphButton CreateButton(

            string text,

            PttStile.Glifo glyph,

            EventHandler onClick,

            bool primary = false

        )
        {
            var button = new GlyphButton(text, glyph) { IsPrimary = primary, };
            button.Click += onClick;
            return button;
        }

        #endregion
    }
}
