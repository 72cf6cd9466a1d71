/*
 * Drives the form's work with the court web portal and its linked tools: syncing one case file,
 * picking a court whose dossiers are refreshed, launching an external deposit program, detecting a
 * finished portal navigation, starting the embedded web session and connecting a Google calendar.
 * Portal actions first pass VerifyAsync, then call CourtSynchronizer or SessionController while
 * status labels and the progress bar show the state. LoadCancellation is shared state: while it is
 * non-null a load is running, and OpenDossierAsync and ShowCourtDialogAsync return early. Most
 * failures are sent to ErrorReporter and shown in a message box instead of being rethrown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;
using PttConsultazione;
using Texts = Resources2.Texts;

namespace Agenda
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Syncs one case file from the portal, reselects it in the case browser and shows the sync
        /// report in a text dialog.
        /// </summary>
        private async Task OpenDossierAsync(CaseFile caseFile)
        {
            // Checked before VerifyAsync as well, so a running load stops a second request before
            // any verification starts.
            if (this.LoadCancellation != null) return;
            // A load started while VerifyAsync was awaited holds LoadCancellation when it returns.
            if (!await this.VerifyAsync() || this.LoadCancellation != null) return;

            // Set before the next await so other handlers see a load in progress; its token is
            // passed to SyncPracticeAsync.
            this.LoadCancellation = new CancellationTokenSource();
            this.SetBusy(true);
            this.ProgressIndicator.Visible = true;
            // Marquee style because no percentage is shown here; step updates go to ShowStatus
            // through Progress, which posts back to the UI thread that created it.
            this.ProgressIndicator.Style = ProgressBarStyle.Marquee;
            try
            {
                string report = await new CourtSynchronizer(this.SessionController).SyncPracticeAsync(caseFile, new Progress<DownloadProgress>(this.ShowStatus), this.LoadCancellation.Token);
                this.RefreshView();
                this.CaseBrowser.SelectCase(caseFile.Chiave);

                this.StatusLabel.Text = caseFile.Rg + Texts.ly();
                string path = await this.BuildStatusTextAsync();
                // The dialog text is the report followed directly by the status text, with no
                // separator added here.
                this.ShowTextDialog(Texts.lw(), report + path);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Texts.lZ(), ex, false);
                MessageBox.Show(this, Texts.lY() + ex.Message, this.Text);
            }
            finally
            {
                // Runs on success, failure and cancellation; clearing LoadCancellation is what
                // lets the next load start.
                this.LoadCancellation.Dispose();
                this.LoadCancellation = null;
                this.SetBusy(false);
                this.ProgressIndicator.Visible = false;
            }
        }

        /// <summary>
        /// Loads the court list, shows a filterable pick list and refreshes dossiers for the chosen
        /// court.
        /// </summary>
        private async Task ShowCourtDialogAsync()
        {
            ItemSearchDialog search = new ItemSearchDialog();
            search.Owner = this;
            // Unlike OpenDossierAsync, this method never sets LoadCancellation, and it loads
            // courts with CancellationToken.None.
            if (this.LoadCancellation != null) return;
            if (await this.VerifyAsync())
            {
                try
                {
                    this.StatusLabel.Text = Texts.lz();
                    search.Courts = await new CourtSynchronizer(this.SessionController).LoadCourtsAsync(new Progress<DownloadProgress>(search.ShowProgress), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(Texts.MA(), ex, false);
                    MessageBox.Show(this, Texts.Ma() + ex.Message, this.Text);
                    // On a failed load the dialog is never built.
                    return;
                }

                // The dialog is built in code: 620 by 520, centred on this form and sharing its
                // font.
                Form form = new Form();
                form.Text = Texts.MB();
                form.Size = new Size(620, 520);
                form.StartPosition = FormStartPosition.CenterParent;
                form.Font = this.Font;
                search.Dialog = form;
                try
                {
                    search.FilterBox = new TextBox
                    {
                        Dock = DockStyle.Top,
                        PlaceholderText = Texts.Mb()
                    };
                    ListBox listBox = new ListBox();
                    listBox.Dock = DockStyle.Fill;
                    listBox.IntegralHeight = false;
                    search.ResultsBox = listBox;
                    search.FilterBox.TextChanged += search.OnFilterChanged;
                    // The list is filled once before showing; each later edit of the filter box
                    // calls OnFilterChanged.
                    search.RefreshList();
                    Button btnOk = new Button
                    {
                        Text = Texts.MC(),
                        Dock = DockStyle.Bottom,
                        Height = 34,
                        DialogResult = DialogResult.OK
                    };
                    search.ResultsBox.DoubleClick += search.OnConfirm;
                    // The Fill list is added before the Top and Bottom controls, so docking gives
                    // the edges to the filter box and button and the list takes the remaining
                    // space.
                    search.Dialog.Controls.Add(search.ResultsBox);
                    search.Dialog.Controls.Add(search.FilterBox);
                    search.Dialog.Controls.Add(btnOk);
                    // Enter triggers the OK button, whose DialogResult closes the dialog with OK.
                    search.Dialog.AcceptButton = btnOk;
                    // Cancelling, or confirming with nothing selected, does nothing.
                    if (search.Dialog.ShowDialog(this) == DialogResult.OK
                        && search.ResultsBox.SelectedItem is string court)
                    {
                        await this.RefreshDossiersAsync(PttConsultazione.Ptt.ModoAggiornamento.UnaCorte, court);
                    }
                }
                finally
                {
                    // Disposed even when the refresh throws.
                    search.Dialog?.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts the program found by LocateDepositFile, passing session and selected-case
        /// information as arguments.
        /// </summary>
        private async void StartDepositTool()
        {
            if (!this.CanSave) return;
            string exePath = this.LocateDepositFile();
            if (exePath == null) return;
            // Arguments switch to Texts.Mc() only when the user is enabled and SaveSessionAsync
            // returns true; any exception leaves Texts.E().
            string arguments = Texts.E();
            if (this.UtenteAbilitato)
            {
                try
                {
                    if (await this.SessionController.SaveSessionAsync())
                    {
                        arguments = Texts.Mc();
                    }
                }
                catch
                {
                }
            }

            CaseFile selected = this.CaseBrowser.GetSelectedCase();
            if (selected != null)
            {
                string path = Path.GetTempPath();
                // A new Guid in the name keeps repeated launches from overwriting each other's
                // file.
                string tempFile = Path.Combine(path, Texts.MD() + Guid.NewGuid().ToString(Texts.l()) + Texts.Md());
                File.WriteAllText(tempFile, JsonSerializer.Serialize(selected));
                // The temp path is appended between Texts.ME() and Texts.Co().
                arguments = arguments + Texts.ME() + tempFile + Texts.Co();
            }
            try
            {
                // UseShellExecute false starts the executable directly, and the working directory
                // is its own folder so relative paths resolve there.
                Process.Start(new ProcessStartInfo(exePath, arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Texts.Me() + ex.Message, this.Text);
            }
        }

        /// <summary>
        /// Returns true only when the current URL and a script result both match, and IsSyncing was
        /// not already set.
        /// </summary>
        private async Task<bool> VerifyNavigationAsync()
        {
            if (this.IsSyncing || !(this.SessionController.Vista.Source?.ToString() ?? Texts.E()).Contains(Texts.MF(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // A throw, including GetString on a non-string result, makes the check return
                // false.
                JsonElement jsonElement = await this.SessionController.EvaluateScriptAsync(Texts.Mf(), 180);
                if (!(jsonElement.GetString() ?? Texts.E()).Contains(Texts.MG(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch
            {
                return false;
            }

            // Set before the 1500 ms pause, so navigation events arriving during it return false
            // at the first check.
            this.IsSyncing = true;
            this.MessageLabel.Text = Texts.Mg();
            this.MessageLabel.BackColor = Theme.SuccessBackground;
            this.MessageLabel.ForeColor = Theme.SuccessText;
            this.StatusLabel.Text = Texts.MH();

            await Task.Delay(1500);
            this.SetSessionState(WebSessionManager.LabelMap[Texts.CQ()], true);
            return true;
        }

        /// <summary>
        /// Starts the embedded session unless offline, restores it for the licence holder and picks
        /// the first page.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (IsOfflineMode) return;
            this.SetPanelMode(true);
            try
            {
                await this.SessionController.InitializeAsync();
                this.SessionController.Vista.CoreWebView2.NavigationStarting += this.OnNavigationStarting;
                this.SessionController.Vista.CoreWebView2.NavigationCompleted += this.OnNavigationCompleted;
                // Both NavigationCompleted handlers run on every completed navigation.
                this.SessionController.Vista.CoreWebView2.NavigationCompleted += this.OnNavigationCompletedAsync;
                bool restored = this.SessionController.RestoreSession(this.License.Dati?.CodiceFiscale ?? Texts.E());
                // cardStart needs a restored session and InizioCns; then default navigation is
                // skipped.
                bool cardStart = restored && this.SessionController.InizioCns;
                if (!this.SessionController.NavigatePending() && !cardStart)
                {
                    this.SessionController.NavigateOrDefer(Texts.Mh());
                }
                this.IdleTimer.Start();
                this.RunStartupAsync();
                // Example: restored with InizioCns shows Texts.MJ(); restored without it
                // Texts.Mi(); not restored Texts.MI().
                this.StatusLabel.Text = cardStart ? Texts.MJ() : restored ? Texts.Mi() : Texts.MI();
                if (GoogleCalendarClient.Collegato)
                {
                    DateTime? expiry = GoogleCalendarClient.Scadenza;
                    if (expiry.HasValue)
                    {
                        DateTime expiryDate = expiry.GetValueOrDefault();
                        // Also true for a past expiry: six hours left gives Texts.Mj() with the
                        // formatted date and Texts.MK(), an hour past gives Texts.Mk().
                        if (expiryDate - DateTime.Now < TimeSpan.FromDays(1))
                        {
                            string message = !(expiryDate < DateTime.Now)
                                ? Texts.Mj() + expiryDate.ToString(Texts.Eh()) + Texts.MK()
                                : Texts.Mk();
                            MessageBox.Show(this, message, this.Text);
                        }
                    }
                }
                // UpdateAsync runs only after every earlier step succeeded; a throw above skips
                // it.
                await this.UpdateAsync(false);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Texts.ML(), ex, false);
                this.StatusLabel.Text = Texts.Ml() + ex.Message;
                MessageBox.Show(this, Texts.MM() + ex.Message, this.Text);
            }
        }

        /// <summary>
        /// Authorises Google access, asks for a calendar if none is saved, then offers an immediate
        /// sync.
        /// </summary>
        private async Task ConnectGoogleAsync()
        {
            if (!GoogleCalendarClient.CredenzialiPresenti)
            {
                MessageBox.Show(this, Texts.Mm(), this.Text);
                return;
            }

            // After five minutes the token cancels authorisation, and the exception is handled
            // below.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                this.StatusLabel.Text = Texts.MN();
                try
                {
                    await this.SyncService.AuthorizeAsync(timeout.Token);
                    this.StatusLabel.Text = Texts.Mn();
                    if (!AgendaSettings.Load().CalendarioScelto)
                    {
                        await this.ChooseCalendarAsync();
                    }
                    if (MessageBox.Show(this, Texts.MO(), this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        await this.SyncCalendarAsync(true);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportException(Texts.Mo(), ex, false);
                    this.StatusLabel.Text = Texts.MP();
                    MessageBox.Show(this, Texts.Mp() + ex.Message, this.Text);
                }
                finally
                {
                    // Runs on success and failure, so the calendar view always reflects the
                    // outcome.
                    this.CalendarView.RefreshStatus();
                }
            }
        }
    }
}
