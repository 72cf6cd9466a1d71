/*
 * Menu, navigation and sign-out events of the main form are wired here to asynchronous service
 * calls, and each failure is reported and shown in a message box. Small nested classes hold the
 * state that event and LINQ delegates capture: the owner form, panels, the selected case file and
 * the profile list. Several of them write progress text to the shared StatusLabel.
 * LoadCancellation is also shared: RefreshDossiersAsync uses it as the single busy flag, and the
 * profile-list handlers cancel it before they switch profiles and restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;

namespace Agenda {
    public sealed partial class MainForm : Form
    {
        private async void OnChooseCalendarAsync(object sender, EventArgs e)
        {
            await ChooseCalendarAsync();
        }

        private async void OnNavigationCompletedAsync(object sender, EventArgs e)
        {
            await UpdateAsync(false);
        }

        private async void OnDownloadTextAsync(object sender, EventArgs e)
        {
            // Wraps DownloadTextAsync so that RunOperationAsync opens the string it returns.
            await RunOperationAsync(new Func<Task<string>>(DownloadTextAsync));
        }

        private async void OnOpenSubscriptionAsync(object sender, EventArgs e)
        {
            // The token request gives back a target that RunOperationAsync opens with the shell,
            // just as for the downloaded text.
            await RunOperationAsync(new Func<Task<string>>(Subscription.RequestNewTokenAsync));
        }

        private async void OnSettingsAsync(object sender, EventArgs e)
        {
            Dictionary<string, string> settings;
            try
            {
                // If the settings cannot be fetched, the dialog is never opened.
                settings = await Subscription.FetchDictionaryAsync();
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Resources2.Texts.lp(), ex, false);
                // A ServiceException message is shown unchanged, while any other exception gets
                // the generic prefix text in front of it.
                MessageBox.Show(this, ex is ServiceException ? ex.Message : Resources2.Texts.lQ() + ex.Message, this.Text);
                return;
            }
            // The dialog saves its edited settings through SendFormAsync; a confirmation is shown
            // only when it closes with OK.
            using (ConfigurationDialog dialog = new ConfigurationDialog(Resources2.Texts.lq(), settings, new Func<Dictionary<string, string>, Task<string>>(Subscription.SendFormAsync)))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    MessageBox.Show(this, Resources2.Texts.lR(), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs an operation that returns a path or address, then opens it through the shell.
        /// UseShellExecute lets the system pick the handler for a file or a URL. A failure in the
        /// operation itself, or while starting the process, is reported and shown, and is never
        /// rethrown to the async void caller.
        /// </summary>
        private async Task RunOperationAsync(Func<Task<string>> operation)
        {
            try
            {
                string target = await operation();
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(Resources2.Texts.lr(), ex, false);
                MessageBox.Show(this, ex is ServiceException ? ex.Message : Resources2.Texts.lQ() + ex.Message, this.Text);
            }
        }

        private async void OnSignOutAndCloseAsync(object sender, EventArgs e)
        {
            try
            {
                // The error from a failed save is discarded, so the form closes whether or not the
                // session was saved.
                await SessionController.SaveSessionAsync();
            }
            catch
            {
            }
            Close();
        }

        [Serializable]
        private sealed class CachedDelegates
        {
            /// <summary>
            /// These static delegate fields are not assigned anywhere in this code; the instance
            /// methods below are passed as method groups instead.
            /// </summary>
            public static Func<(string, string), string> TupleKeySelector;
            public static Func<Form, bool> ModalFormFilter;
            public static Func<CaseSummary, string> NomeSelector;
            public static readonly CachedDelegates Instance = new CachedDelegates();

            internal string FirstItemOf((string, string) item)
            {
                return item.Item1;
            }

            /// <summary>
            /// Used with OwnedForms.Any to find out whether any owned dialog is open and modal.
            /// </summary>
            internal bool IsVisibleModal(Form form)
            {
                return form.Visible && form.Modal;
            }

            internal string NomeOf(CaseSummary court)
            {
                return court.Nome;
            }
        }

        private sealed class ProcessWaiter
        {
            public Process Process;

            internal bool WaitForProcessExit()
            {
                // Waits at most 20000 milliseconds and returns false if the process has not exited
                // by then.
                return this.Process.WaitForExit(20000);
            }
        }

        private sealed class LayoutHelper
        {
            public MainForm Owner;
            public FlowLayoutPanel Panel;

            /// <summary>
            /// Centers Panel inside the owner's SummaryPanel and lifts it 20 pixels above the true
            /// center. For example, a SummaryPanel of 800x600 and a Panel of 400x200 give x =
            /// (800-400)/2 = 200 and y = (600-200)/2 - 20 = 180. Math.Max clamps to 0, so a panel
            /// larger than its host sits at the top-left edge rather than at a negative offset.
            /// </summary>
            internal void CenterPanel()
            {
                this.Panel.Location = new Point(
                    Math.Max(0, (this.Owner.SummaryPanel.Width - this.Panel.Width) / 2),
                    Math.Max(0, ((this.Owner.SummaryPanel.Height - this.Panel.Height) / 2) - 20));
            }

            /// <summary>
            /// Recentering is needed both when the host resizes and when the panel itself changes
            /// size, so both events call CenterPanel.
            /// </summary>
            internal void OnSummaryPanelResize(object sender, EventArgs e)
            {
                this.CenterPanel();
            }

            internal void OnPanelSizeChanged(object sender, EventArgs e)
            {
                this.CenterPanel();
            }

            internal void OnShowPanelClicked(object sender, EventArgs e)
            {
                this.Owner.SetPanelMode(true);
            }

            internal void OnSessionCommandClicked(object sender, EventArgs e)
            {
                this.Owner.SessionController.NavigateOrDefer(Resources2.Texts.lS());
            }

            /// <summary>
            /// Restarts the session first, then clears the enabled-user flag, the default text and
            /// age, turns access mode off, clears the page data and finally returns to panel mode.
            /// The form thus shows the signed-out state only after the session has been reset.
            /// </summary>
            internal void OnSignOutClicked(object sender, EventArgs e)
            {
                this.Owner.SessionController.RestartSession();
                this.Owner.UtenteAbilitato = false;
                this.Owner.DefaultText = Resources2.Texts.E();
                this.Owner.age = false;
                this.Owner.ApplyAccessMode(false);
                this.Owner.ShowPageData(null);
                this.Owner.SetPanelMode(true);
            }

            internal void OnBannerTimerTick(object sender, EventArgs e)
            {
                this.Owner.SetBannerVisible(false);
            }
        }

        private sealed class PortalButtonHandler
        {
            /// <summary>
            /// Key is compared with the reference text by ordinal string equality.
            /// </summary>
            public string Key;
            public string Address;
            public LayoutHelper Layout;

            internal void OnClick(object sender, EventArgs e)
            {
                // The session state is set from Address, together with whether Key
                // matches the reference text.
                this.Layout.Owner.SetSessionState(this.Address, this.Key == Resources2.Texts.CQ());
            }
        }

        /// <summary>
        /// Holds the selected case file, the document service and the settings, so that progress,
        /// filter and folder callbacks can reach them after the handler has returned.
        /// </summary>
        private sealed class ItemSelectionHandler
        {
            public MainForm Owner;
            public CaseFile Fascicolo;
            public DocumentService Service;
            public AgendaSettings Context;

            internal void ShowProgress(DownloadProgress progress)
            {
                this.Owner.StatusLabel.Text = progress.Testo;
            }

            internal bool IsSelectedCourt(CaseSummary court)
            {
                // Finds the court whose Nome equals the case file's Corte, using exact string
                // equality.
                return court.Nome == this.Fascicolo.Corte;
            }

            internal bool IsOtherModalForm(Form form)
            {
                // Leaves out the main form itself, so only other visible modal forms count.
                return form != this.Owner && form.Visible && form.Modal;
            }

            /// <summary>
            /// After the picker closes, the case browser filter is refreshed, even when no folder
            /// was chosen.
            /// </summary>
            internal string ChooseFolder(IWin32Window owner, bool forceChoice)
            {
                string path = FolderPicker.ChooseClientFolder(owner, this.Fascicolo, this.Context, true, forceChoice);
                this.Owner.CaseBrowser.RefreshFilter();
                return path;
            }

            /// <summary>
            /// Without an owner window, it only looks up the folder already saved for the case file
            /// and shows no UI. With an owner, it lets the user pick a folder without forcing a new
            /// choice. A null folder gives a null result; otherwise the subfolder from the settings
            /// is appended.
            /// </summary>
            internal string Resolve(IWin32Window owner)
            {
                string path = owner == null ? FolderPicker.FindSavedFolder(this.Fascicolo) : this.ChooseFolder(owner, false);
                if (path == null)
                {
                    return null;
                }
                return FolderPicker.CombineSubfolder(path, this.Context);
            }

            internal void ShowSavedFile(string path)
            {
                this.Owner.StatusLabel.Text = Resources2.Texts.ls() + Path.GetFileName(path);
            }
        }

        /// <summary>
        /// Runs one cancellable case-file open. The token source is exposed through Cancellation so
        /// that status callbacks can cancel it while the load runs.
        /// </summary>
        private sealed class CancellableLoader
        {
            public CancellationTokenSource Cancellation;
            public CaseSummary Selected;
            public ItemSelectionHandler Handler;

            /// <summary>
            /// Each status update also brings the portal tab to the front. If any modal dialog is
            /// visible at that moment, whether owned by the main form or another open form, the
            /// running load is cancelled so it does not go on behind the dialog.
            /// </summary>
            internal void ReportStatus(string text)
            {
                this.Handler.Owner.StatusLabel.Text = text;
                this.Handler.Owner.MainTabs.SelectedTab = this.Handler.Owner.PortalTab;
                if (this.Handler.Owner.OwnedForms.Any(CachedDelegates.Instance.IsVisibleModal) || Application.OpenForms.Cast<Form>().Any(this.Handler.IsOtherModalForm))
                {
                    this.Cancellation?.Cancel();
                }
            }

            internal async Task LoadAsync()
            {
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    // Set before the await so that ReportStatus can already cancel the first step.
                    this.Cancellation = cancellation;
                    try
                    {
                        try
                        {
                            await this.Handler.Service.ApriFascicoloAsync(this.Selected.Regione, this.Selected.CodCom, this.Handler.Fascicolo.Numero, this.Handler.Fascicolo.Anno, new Action<string>(this.ReportStatus), cancellation.Token);
                        }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                        {
                            throw new InvalidOperationException(Resources2.Texts.py());
                        }
                    }
                    finally
                    {
                        // Cleared before the using block disposes the source, so later status
                        // callbacks see null and skip Cancel.
                        this.Cancellation = null;
                    }
                }
            }
        }

        private sealed class ExistingFileFilter
        {
            public Dictionary<string, string> PathsById;

            /// <summary>
            /// True when no path is recorded for the document's Id, or when the recorded file no
            /// longer exists on disk.
            /// </summary>
            internal bool IsMissing(Document page)
            {
                string path;
                return !this.PathsById.TryGetValue(page.Id, out path) || !File.Exists(path);
            }
        }

        private sealed class ItemSearchDialog
        {
            public MainForm Owner;
            public ListBox ResultsBox;
            public List<CaseSummary> Courts;
            public TextBox FilterBox;
            public Form Dialog;

            internal void ShowProgress(DownloadProgress progress)
            {
                this.Owner.StatusLabel.Text = progress.Testo;
            }

            /// <summary>
            /// Rebuilds the list box from scratch with every court name that passes the current
            /// filter, keeping the order of Courts.
            /// </summary>
            internal void RefreshList()
            {
                this.ResultsBox.Items.Clear();
                this.ResultsBox.Items.AddRange(this.Courts.Select<CaseSummary, string>(CachedDelegates.Instance.NomeOf).Where<string>(this.Matches).Cast<object>().ToArray());
            }

            internal bool Matches(string name)
            {
                // The filter text is trimmed and compared ordinally, ignoring case. An empty
                // filter matches every name.
                return name.Contains(this.FilterBox.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            internal void OnFilterChanged(object sender, EventArgs e)
            {
                this.RefreshList();
            }

            /// <summary>
            /// With nothing selected the dialog stays open; otherwise it closes with OK, so the
            /// caller can read SelectedItem.
            /// </summary>
            internal void OnConfirm(object sender, EventArgs e)
            {
                if (this.ResultsBox.SelectedItem != null)
                {
                    this.Dialog.DialogResult = DialogResult.OK;
                    this.Dialog.Close();
                }
            }
        }

        private sealed class ListEntriesHandler
        {
            public ListView Entries;
            public MainForm Owner;

            /// <summary>
            /// Lists each stored profile with its name, fiscal code and description. The active
            /// profile's name gets the lT() suffix and every other name gets E(). The profile Id
            /// goes into Tag, where GetSelectedId reads it back.
            /// </summary>
            internal void Populate()
            {
                this.Entries.Items.Clear();
                foreach (Subscription profile in ProfileStore.ReadProfiles())
                {
                    this.Entries.Items.Add(new ListViewItem(new string[3]
                    {
                        profile.Nome + ((profile.Id == ProfileStore.Attivo) ? Resources2.Texts.lT() : Resources2.Texts.E()),
                        profile.CodiceFiscale,
                        profile.Descrizione
                    })
                    {
                        Tag = profile.Id
                    });
                }
            }

            internal string GetSelectedId()
            {
                if (this.Entries.SelectedItems.Count <= 0)
                {
                    return null;
                }
                return (string)this.Entries.SelectedItems[0].Tag;
            }

            /// <summary>
            /// When no refresh is running there is nothing to cancel, so it proceeds without
            /// asking. Otherwise the user must confirm with Yes.
            /// </summary>
            internal bool ConfirmCancelLoad()
            {
                if (this.Owner.LoadCancellation == null)
                {
                    return true;
                }
                return MessageBox.Show(this.Owner, Resources2.Texts.lt(), this.Owner.Text, MessageBoxButtons.YesNo) == DialogResult.Yes;
            }

            internal void OnActivate(object sender, EventArgs e)
            {
                string id = this.GetSelectedId();
                // Does nothing when no row is selected, when the selected profile is already
                // active, or when the user declines to cancel the running load.
                if (id == null || id == ProfileStore.Attivo || !this.ConfirmCancelLoad())
                {
                    return;
                }
                // The running load is cancelled before the profile switch and the restart.
                this.Owner.LoadCancellation?.Cancel();
                ProfileStore.WithTemporaryProfile(id);
                ProfileStore.Restart();
            }

            internal void OnUseTemporary(object sender, EventArgs e)
            {
                if (!this.ConfirmCancelLoad())
                {
                    return;
                }
                this.Owner.LoadCancellation?.Cancel();
                // Uses the same cancel-and-restart sequence as OnActivate, but switches to the E()
                // profile id and needs no selected row.
                ProfileStore.WithTemporaryProfile(Resources2.Texts.E());
                ProfileStore.Restart();
            }

            internal void OnDelete(object sender, EventArgs e)
            {
                string id = this.GetSelectedId();
                if (id == null)
                {
                    return;
                }
                // The active profile cannot be deleted; the user gets a message and nothing is
                // changed.
                if (id == ProfileStore.Attivo)
                {
                    MessageBox.Show(this.Owner, Resources2.Texts.lU(), this.Owner.Text);
                    return;
                }
                if (MessageBox.Show(this.Owner, Resources2.Texts.lu(), this.Owner.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                try
                {
                    ProfileStore.DeleteProfile(id);
                }
                catch (Exception ex)
                {
                    // A failed delete is only shown to the user. The list is repopulated in either
                    // case.
                    MessageBox.Show(this.Owner, ex.Message, this.Owner.Text);
                }
                this.Populate();
            }
        }

        /// <summary>
        /// Only one refresh runs at a time. LoadCancellation doubles as the busy flag, so it is
        /// checked again after the awaited check and the prompt, set before the next await and
        /// cleared only in finally.
        /// </summary>
        private async Task RefreshDossiersAsync(PttConsultazione.Ptt.ModoAggiornamento mode, string target)
        {
            // Returns at once when a refresh is already running or when the check returns false.
            if (this.LoadCancellation != null || !await VerifyAsync())
            {
                return;
            }
            // With no case files loaded and no target, the user must confirm with OK before the
            // full update starts.
            if (!this.CaseBrowser.Fascicoli.Any() && target == null && MessageBox.Show(this, Resources2.Texts.lV(), Resources2.Texts.lv(), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return;
            }
            // A load started while this one awaited its check or prompt holds the field now.
            if (this.LoadCancellation != null)
            {
                return;
            }
            this.LoadCancellation = new CancellationTokenSource();
            SetBusy(true);
            this.ProgressIndicator.Visible = true;
            this.ProgressIndicator.Style = ProgressBarStyle.Marquee;
            // Progress<T> captures the UI synchronization context here, so ShowProgress runs on
            // the UI thread.
            Progress<DownloadProgress> progress = new Progress<DownloadProgress>(ShowProgress);
            try
            {
                // The view is refreshed and the summary dialog shown only after the update has
                // completed. The report text and the status text are joined in that dialog.
                string report = await new CourtSynchronizer(this.SessionController).RunUpdateAsync(mode, target, progress, this.LoadCancellation.Token);
                RefreshView();
                this.StatusLabel.Text = Resources2.Texts.lW();
                string path = await BuildStatusTextAsync();
                ShowTextDialog(Resources2.Texts.lw(), report + path);
            }
            catch (Exception ex)
            {
                // Any failure, including a cancellation through LoadCancellation, ends up here and
                // is reported and shown, and is not rethrown.
                ErrorReporter.ReportException(Resources2.Texts.lX(), ex, false);
                this.StatusLabel.Text = Resources2.Texts.lx();
                MessageBox.Show(this, Resources2.Texts.lY() + ex.Message, this.Text);
            }
            finally
            {
                // Disposing first and then clearing the field frees the busy flag for the next
                // refresh; SetBusy(false) runs on success and on failure alike.
                this.LoadCancellation.Dispose();
                this.LoadCancellation = null;
                SetBusy(false);
                this.ProgressIndicator.Visible = false;
            }
        }
    }
}
