/*
 * Lets the user open, view or bulk-download a selected case's documents, and choose which calendar
 * to use. ShowCaseDocumentsAsync checks the user, gets a folder, loads the court list once, checks
 * case access and reconnects if needed, then takes the document list from a ten-minute per-case
 * cache or from the service. From there it either hands the list to DownloadDocumentsAsync, opens
 * a single matching entry in the viewer, or shows DocumentsForm. LoadCancellation acts as the
 * in-progress guard for loads. Saved paths are kept in JsonStorage's nested map, keyed by case
 * Chiave and then by document Id, which the bulk path reads to count and skip documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using App.Resources;

namespace Agenda
{
    public sealed partial class MainForm : Form
    {
        // -------------------- Download (in corso) + caricamento lista --------------------
        private async Task ShowCaseDocumentsAsync(CaseEvent? filter, bool useDialog)
        {
            var fascicolo = CaseBrowser.GetSelectedCase();
            // VerifyAsync is awaited only when a case is selected and no load holds
            // LoadCancellation, because || short-circuits.
            if (fascicolo == null || LoadCancellation != null || !await VerifyAsync())
                return;

            // These settings are loaded once and passed to every later step, including the folder
            // dialogs, the viewer and the form.
            var impostazioni = AgendaSettings.Load();
            // A load started while VerifyAsync or the folder dialog was awaited holds
            // LoadCancellation by now.
            if (FolderPicker.ChoosePracticesFolder(this, impostazioni) == null || LoadCancellation != null)
                return;

            // The early returns above leave busy state untouched. From here on, the finally block
            // disposes and clears LoadCancellation, so the next call can run again.
            LoadCancellation = new CancellationTokenSource();
            SetBusy(true);
            ProgressIndicator.Visible = true;
            ProgressIndicator.Style = ProgressBarStyle.Marquee;
            // This one service instance is shared by the access checks, the download, the viewer,
            // DocumentsForm and every reconnect lambda.
            var servizio = new DocumentService(SessionController);

            try
            {
                // The court list is loaded once and then reused by later calls until
                // LoadedCourts is cleared elsewhere.
                LoadedCourts ??= await new CourtSynchronizer(SessionController).LoadCourtsAsync(new Progress<DownloadProgress>(o => servizio.ReportProgress(o)), LoadCancellation.Token);

                // Courts are matched by exact name equality. A missing court throws, and the catch
                // below turns that into a message box.
                var corte = LoadedCourts.FirstOrDefault(o => o.Nome == fascicolo.Corte) ?? throw new InvalidOperationException(Resources2.Texts.mA() + fascicolo.Corte);
                // When access fails, the status shows the case's Rg and the method reconnects
                // against the matched court before the list is read.
                if (!await servizio.CheckCaseAccessAsync(fascicolo.Numero, fascicolo.Anno))
                {
                    StatusLabel.Text = Resources2.Texts.ma() + fascicolo.Rg + Resources2.Texts.mB();
                    await ReconnectAsync(servizio, corte);
                    PageCacheByKey.Remove(fascicolo.Chiave); // lista in cache ormai obsoleta
                }

                MainTabs.SelectedTab = HomeTab;

                List<Document> documenti;
                // The cache holds (time stored, list). With the strict less-than, a list fetched 9
                // minutes ago is reused, while one fetched exactly 10 minutes ago is fetched
                // again.
                if (PageCacheByKey.TryGetValue(fascicolo.Chiave, out var cache) && DateTime.Now - cache.Item1 < TimeSpan.FromMinutes(10))
                {
                    documenti = cache.Item2;
                }
                else
                {
                    StatusLabel.Text = Resources2.Texts.mb();
                    // The call takes no case arguments. Its result is stored with the current time
                    // under the case key.
                    documenti = await servizio.GetDocumentsAsync();
                    PageCacheByKey[fascicolo.Chiave] = (DateTime.Now, documenti);
                }

                string nomeProvincia = Resources2.Texts.E();
                // The progress bar is hidden before any folder dialog or message box appears.
                ProgressIndicator.Visible = false;

                // With a dialog, ChooseDownloadFolder is asked with false. Otherwise the
                // previously saved folder is looked up; that can be null, and it is passed to
                // DocumentsForm as is.
                string? cartellaPratica = useDialog ? ChooseDownloadFolder(this, false, fascicolo, impostazioni) : FolderPicker.FindSavedFolder(fascicolo);
                if (useDialog && cartellaPratica == null)
                {
                    // annullato: nessun download
                    MessageBox.Show(this, Resources2.Texts.mC(), Text);
                    return;
                }

                StatusLabel.Text = $"{documenti.Count}{Resources2.Texts.mc()}{fascicolo.Rg}{Resources2.Texts.Cj()}";
                if (useDialog)
                {
                    // A case with no entry gives an empty dictionary, so the count below is 0.
                    var percorsiSalvati = JsonStorage.LoadNestedMap().GetValueOrDefault(fascicolo.Chiave) ?? new Dictionary<string, string>();
                    // This counts the case's documents that already have a saved path recorded.
                    // When all do, the method shows a message and returns without downloading.
                    int giaPresenti = documenti.Count(o => percorsiSalvati.ContainsKey(o.Id));
                    if (giaPresenti == documenti.Count)
                    {
                        MessageBox.Show(this, $"{Resources2.Texts.mD()}{documenti.Count}{Resources2.Texts.md()}{fascicolo.Rg}{Resources2.Texts.mE()}",
                            Text);
                        return;
                    }
                    // For example, with 5 documents of which 3 have recorded paths, the
                    // confirmation shows 3 and 5. The count checks recorded keys only;
                    // DownloadDocumentsAsync checks again whether each file exists.
                    var esito = MessageBox.Show(this, $"{Resources2.Texts.me()}{fascicolo.Rg}{Resources2.Texts.Dx()}{giaPresenti}{Resources2.Texts.mF()}{documenti.Count}{Resources2.Texts.mf()}{cartellaPratica}{Resources2.Texts.mG()}",
                        Resources2.Texts.Eb(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Any answer other than Yes, including closing the box, cancels without
                    // downloading.
                    if (esito != DialogResult.Yes) return;
                    // cartellaPratica is non-null here because the null case with useDialog
                    // returned above.
                    await DownloadDocumentsAsync(servizio, fascicolo, documenti, cartellaPratica!, impostazioni, () => ReconnectAsync(servizio, corte));
                    return;
                }

                bool filtrato = false;
                if (filter != null)
                {
                    // A null or empty match result leaves the full list with filtrato false.
                    // Several matches replace the list and set filtrato.
                    var selezionati = HearingMatcher.FindMatchingEntries(documenti, filter);
                    if (selezionati != null && selezionati.Count > 0)
                    {
                        // Exactly one match skips the list window and opens the viewer. Its save
                        // callback records the file's path under this case.
                        if (selezionati.Count == 1)
                        {
                            ProgressIndicator.Visible = true;
                            ProgressIndicator.Style = ProgressBarStyle.Marquee;
                            StatusLabel.Text = $"{Resources2.Texts.mg()}{selezionati[0].Tipo}{Resources2.Texts.ai()}{selezionati[0].Data}{Resources2.Texts.mH()}";
                            await DocumentViewForm.ShowViewerAsync(this, servizio, fascicolo, selezionati[0],
                                new ItemSelectionHandler { Owner = this, Fascicolo = fascicolo, Context = impostazioni }.Resolve, impostazioni,
                                () => ReconnectAsync(servizio, corte), percorso => RecordSavedDocument(fascicolo, percorso));
                            return;
                        }
                        documenti = selezionati;
                        filtrato = true;
                    }
                }

                // The filter fills one of two constructor slots: unfiltered lists pass it seventh
                // with the last argument null, filtered lists pass it last with the seventh null.
                // The using block disposes the form after the modal dialog closes.
                using (var finestra = new DocumentsForm(servizio, fascicolo, documenti, cartellaPratica, nomeProvincia, impostazioni, filtrato ? null : filter,
                    () => ReconnectAsync(servizio, corte), (owner, chiedi) => ChooseDownloadFolder(owner, chiedi, fascicolo, impostazioni), filtrato ? filter : null))
                {
                    finestra.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Failures from court loading, reconnects, listing, downloading or the viewer all
                // end here, so nothing propagates to the caller.
                ErrorReporter.ReportException(Resources2.Texts.mh(), ex, false);
                MessageBox.Show(this, Resources2.Texts.mI() + ex.Message, Text);
            }
            finally
            {
                // This also runs on the early returns inside try (cancelled folder, all documents
                // present, declined confirmation), so the guard and busy state are always
                // released.
                LoadCancellation?.Dispose();
                LoadCancellation = null;
                SetBusy(false);
                ProgressIndicator.Visible = false;
            }
        }

        /// <summary>
        /// Refreshes state through UpdateAsync(false), then lets UtenteAbilitato decide. On
        /// failure, the message text depends on whether SignalLabel shows the text of
        /// Resources2.Texts.MQ(), and the portal tab is brought forward.
        /// </summary>
        private async Task<bool> VerifyAsync()
        {
            await UpdateAsync(false);

            if (UtenteAbilitato) return true;

            MessageBox.Show(this, SignalLabel.Text == Resources2.Texts.MQ() ? Resources2.Texts.mJ() : Resources2.Texts.mi(), Text);
            MainTabs.SelectedTab = PortalTab;

            return false;
        }

        private async Task DownloadDocumentsAsync(DocumentService servizio, CaseFile fascicolo, List<Document> documenti, string cartellaRadice, AgendaSettings impostazioni, Func<Task> riconnetti)
        {
            // A blank or whitespace Sottocartella uses the root itself. A root R with
            // Sottocartella " Atti " gives R\Atti.
            string cartella = string.IsNullOrWhiteSpace(impostazioni.Sottocartella) ? cartellaRadice : Path.Combine(cartellaRadice, impostazioni.Sottocartella.Trim());
            var percorsiPerFascicolo = JsonStorage.LoadNestedMap();
            // The inner dictionary is the same object stored in the outer map, so writes to
            // percorsi are included when the whole map is saved.
            if (!percorsiPerFascicolo.TryGetValue(fascicolo.Chiave, out var percorsi))
                percorsiPerFascicolo[fascicolo.Chiave] = percorsi = new Dictionary<string, string>();

            var salvati = new List<string>();
            var errori = new List<string>();
            ProgressIndicator.Visible = true;
            ProgressIndicator.Style = ProgressBarStyle.Marquee;

            foreach (var documento in documenti)
            {
                // A document is skipped only if its recorded path still exists on disk; a recorded
                // path whose file is gone is downloaded again. Skipped files still count as saved.
                if (percorsi.TryGetValue(documento.Id, out var esistente) && File.Exists(esistente))
                {
                    salvati.Add(esistente);
                    continue;
                }

                StatusLabel.Text = $"{Resources2.Texts.mj()}{documento.Tipo}{Resources2.Texts.bX()}{documento.Data}{Resources2.Texts.mK()}";
                try
                {
                    // Access is checked before each document, so a session that expires partway
                    // through is renewed.
                    if (!await servizio.CheckCaseAccessAsync(fascicolo.Numero, fascicolo.Anno))
                        await riconnetti();

                    ConvertedDocument risultato;
                    // A failed download triggers one reconnect and one retry. A second failure
                    // reaches the outer catch, which records an error and moves on to the next
                    // document.
                    try
                    {
                        risultato = await servizio.DownloadAsync(documento, cartella, impostazioni.ModoNome);
                    }
                    catch
                    {
                        await riconnetti();
                        risultato = await servizio.DownloadAsync(documento, cartella, impostazioni.ModoNome);
                    }

                    percorsi[documento.Id] = risultato.Percorso;
                    // The map is written after each success, so paths already saved are kept if a
                    // later document fails.
                    JsonStorage.SaveNestedMap(percorsiPerFascicolo);
                    salvati.Add(risultato.Percorso);
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(Resources2.Texts.fd(), ex, false);
                    // Only the first line of the exception message is kept in the error entry.
                    errori.Add($"{documento.Tipo}{Resources2.Texts.bX()}{documento.Data}{Resources2.Texts.cf()}{ex.Message.Split('\n')[0]}");
                }
            }

            ProgressIndicator.Visible = false;
            // With nothing saved, the collected errors are shown and the method returns; an empty
            // document list reaches here with no errors.
            if (salvati.Count == 0)
            {
                ShowTextDialog(Resources2.Texts.mk(), Resources2.Texts.mL() + string.Join(Resources2.Texts.k(), errori));
                return;
            }

            // With 4 saved files, the status shows the first file name followed by 3.
            StatusLabel.Text = Resources2.Texts.ml() + Path.GetFileName(salvati[0]) +
                (salvati.Count > 1 ? $"{Resources2.Texts.mM()}{salvati.Count - 1}" : Resources2.Texts.E());
            // The folder shown comes from the first saved path, and every saved file is listed by
            // name. The error count is added only when it is above zero.
            string messaggio = Resources2.Texts.mm() + Path.GetDirectoryName(salvati[0]) + Resources2.Texts.cW() +
                string.Join(Resources2.Texts.k(), salvati.Select(Path.GetFileName)) +
                (errori.Count > 0 ? $"{Resources2.Texts.mN()}{errori.Count}" : Resources2.Texts.E()) +
                Resources2.Texts.mn() + (salvati.Count > 1 ? Resources2.Texts.mo() : Resources2.Texts.mO()) + Resources2.Texts.kS();
            // Yes opens each saved file through the shell's default handler.
            if (MessageBox.Show(this, messaggio, Resources2.Texts.mP(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                foreach (var percorso in salvati)
                    Process.Start(new ProcessStartInfo(percorso) { UseShellExecute = true });
            }
        }

        private async Task<bool> ChooseCalendarAsync()
        {
            // Without a connected calendar client, the method shows a message and returns false
            // before any request.
            if (!GoogleCalendarClient.Collegato)
            {
                MessageBox.Show(this, Resources2.Texts.mp(), Text);
                return false;
            }

            List<(string nome, bool anno)> calendari;
            try
            {
                StatusLabel.Text = Resources2.Texts.mQ();
                calendari = await SyncService.GetCalendarsAsync();
                StatusLabel.Text = Resources2.Texts.E();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Resources2.Texts.mq(), ex, false);
                StatusLabel.Text = Resources2.Texts.mR();
                MessageBox.Show(this, Resources2.Texts.mr() + ex.Message + Resources2.Texts.mS(),
                    Text);
                return false;
            }

            // The picker starts from the saved calendar. A null choice means the user cancelled,
            // and nothing is stored.
            string? scelta = CalendarPicker.PickCalendar(this, calendari, AgendaSettings.Load().Calendario);
            if (scelta == null) return false;

            // Settings are loaded again before saving. CalendarioScelto is set to true even when
            // the choice is unchanged.
            var conf = AgendaSettings.Load();
            bool cambio = conf.Calendario != scelta;
            conf.Calendario = scelta;
            conf.CalendarioScelto = true;
            conf.Save();

            // The status changes only when the calendar differs. Its wording branches on whether
            // the choice equals Resources2.Texts.E().
            if (cambio) StatusLabel.Text = Resources2.Texts.ms() + (scelta == Resources2.Texts.E() ? Resources2.Texts.mt() : Resources2.Texts.ep() + scelta + Resources2.Texts.mT()) + Resources2.Texts.mU();
            // The calendar view reloads settings after every confirmed choice, whether or not it
            // changed.
            CalendarView.LoadSettings();
            return true;
        }
    }
}
