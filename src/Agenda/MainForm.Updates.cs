/*
 * Refreshes the form's connection and access state from a session check, and offers, downloads and
 * runs an application update. UpdateAsync reads the session result and colours the signal label.
 * When connected, it joins the parsed page rows into a key and re-resolves the identity only when
 * that key has changed, then derives the enabled flag and updates the tabs, buttons and banner.
 * CheckForUpdatesAsync asks the subscription for the current version's update info, confirms with
 * the user, runs the downloaded installer and closes the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using PttStile;
using App.Resources;

namespace Agenda
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// firstConnectionAttempt only matters when disconnected, where it lets the message timer
        /// stop once SessionExpiresAt has passed.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateAsync(bool firstConnectionAttempt)
        {
            // IsBannerShown is held true while an identity is being resolved, so a refresh that
            // overlaps one returns here without doing anything.
            if (this.IsBannerShown)
                return;

	        // When VerifyNavigationAsync returns true, the refresh ends before any session check.
	        if (await this.VerifyNavigationAsync())
		        return;

	        var x = await this.SessionController.CheckSessionAsync();

            // Text, colour and glyph all switch on the same Collegato flag.
            this.SignalLabel.Text = x.Collegato ? Resources2.Texts.MQ() : Resources2.Texts.bu();
            this.SignalLabel.ForeColor = x.Collegato ? Theme.SuccessText : Theme.DangerText;
            this.SignalLabel.Image = GlyphPainter.CreateGlyphBitmap(Glifo.Segnale, 18, x.Collegato ? Theme.SuccessText : Theme.DangerText);

            if (x.Collegato == true)
            {
                this.MessageTimer.Stop();

                // prev keeps the old flag, so the save at the end of this branch runs only on a
                // change from disabled to enabled.
                bool prev = this.UtenteAbilitato;

                string testo1 = Resources2.Texts.fL();

                var parsedRows = NameMatcher.ParseNamePairs(x.TestoPagina);
                // build a combined string from the full table rows
                string testo = string.Join(testo1, parsedRows.Select(r => r.raw));

                // DefaultText becomes testo only after a successful match and becomes E() after a
                // failed one. So an unchanged key after success skips this block, and a failure
                // forces a re-check on the next refresh.
                if (testo != this.DefaultText || testo == Resources2.Texts.E())
                {
                    bool usar = true;
                    string result = string.Empty;
                    bool current = false;
                    try
                    {
                        // The finally block resets this flag even if a call throws, so a failed
                        // resolve cannot block later refreshes.
                        this.IsBannerShown = true;

                        // If we recently marked the user abilitato with this exact text, skip re-checking
                        if (testo == this.BannerKey && (DateTime.Now - this.LastRefresh) < TimeSpan.FromMinutes(10))
                        {
                            usar = false;
                        }

                        if (usar) this.StatusLabel.Text = Resources2.Texts.Mq();

                        if (usar)
                        {
	                        // Item2 of the returned tuple is not used.
	                        var tup = await this.SessionController.ResolveIdentityAsync(this.License.Dati.CodiceFiscale,
		                        Path.Combine(LicenseManager.CartellaDati, Resources2.Texts.HP()));
	                        result = tup.Item1;
                            current = tup.Item3;
                        }
                        else
                        {
	                        var tup = await this.SessionController.FetchIdentityAsync(); // use cached
	                        result = tup.Item1;
	                        current = tup.Item3;
                        }

                        if (usar && result == Resources2.Texts.E())
                        {
                            this.BannerKey = testo;
                            this.LastRefresh = DateTime.Now;
                        }

                        (this.age, this.GreetingText) = CodeComparer.CompareCodes(this.License.Dati.CodiceFiscale, result, current);
                        this.ContactText = result;
                        this.DefaultText = this.age ? testo : Resources2.Texts.E();
                    }
                    finally
                    {
                        this.IsBannerShown = false;
                    }
                }

                // If the block above was skipped, age keeps its value from an earlier refresh.
                this.UtenteAbilitato = this.age;

                // The access mode is applied only when no load is in progress and the form is not
                // offline.
                if (this.LoadCancellation == null && !IsOfflineMode)
                    this.ApplyAccessMode(this.UtenteAbilitato);

                if (this.UtenteAbilitato)
                    this.SetPanelMode(false);


                this.CasaButton.Visible = !this.UtenteAbilitato;

                this.ShowPageData(x);

                if (this.UtenteAbilitato && !prev)
                {
                    // Errors from saving are ignored, so a failed save does not stop the refresh.
                    try { await this.SessionController.SaveSessionAsync(); } catch { /* no-op */ }
                }

                if (this.IsSessionOpen && this.UtenteAbilitato)
                {
                    this.IsSessionOpen = false;
                    this.MainTabs.SelectedTab = this.HomeTab;
                }

                if (!this.IsSessionOpen || !this.UtenteAbilitato)
                    this.SetBannerVisible(false);

                testo = null;
            }
            else
            {
                // Resetting DefaultText and age here makes the next connected refresh resolve the
                // identity again.
                this.UtenteAbilitato = false;
                this.DefaultText = Resources2.Texts.E();
                this.age = false;
                this.CasaButton.Visible = true;

                if (this.LoadCancellation == null && !IsOfflineMode)
                    this.ApplyAccessMode(false);

                this.ShowPageData(null);

                // If IsSyncing is true, this case wins over the page-loading case. When neither
                // flag is set, the labels are left unchanged.
                if (x.Testo.StartsWith(Resources2.Texts.MR()) && this.IsSyncing)
                {
                    this.StatusLabel.Text = x.Testo;
                    this.MessageLabel.Text = Resources2.Texts.Mr();
                    this.MessageLabel.BackColor = Theme.DangerBackground;
                    this.MessageLabel.ForeColor = Theme.DangerText;
                }
                else if (x.Testo.StartsWith(Resources2.Texts.MR()) && this.IsLoadingPage)
                {
                    // IsBusy keeps the NavigateOrDefer request from being sent again on every
                    // refresh while the page is still loading.
                    if (!this.IsBusy)
                    {
	                    this.IsBusy = true;
                        this.SessionController.NavigateOrDefer(Resources2.Texts.lS());
                    }
                    this.StatusLabel.Text = Resources2.Texts.MS();
                    this.MessageLabel.Text = Resources2.Texts.Ms();

                    this.MessageLabel.BackColor = Theme.WarningBackground;
                    this.MessageLabel.ForeColor = Theme.WarningText;
                }

                // When a first attempt fails after SessionExpiresAt, the retry timer stops.
                if (firstConnectionAttempt && DateTime.Now > this.SessionExpiresAt)
                {
                    this.MessageTimer.Stop();
                }
            }
            return;
        }

        private async System.Threading.Tasks.Task CheckForUpdatesAsync()
        {
            if (this.Subscription == null)
                return;

            var info = await this.Subscription.FetchByIdAsync(AppInfo.Versione);
            if (info == null)
                return;

            // A missing key or null value counts as not mandatory.
            bool mandatory = info[Resources2.Texts.MT()]?.GetValue<bool>() ?? false;
            string notes = info[Resources2.Texts.Mv()]?.GetValue<string>();

            string message = $"{Resources2.Texts.Mt()}{info[Resources2.Texts.MU()]}"
                + (mandatory ? Resources2.Texts.Mu() : Resources2.Texts.E())
                + Resources2.Texts.MV()
                + (!string.IsNullOrEmpty(notes) ? notes + Resources2.Texts.cW() : Resources2.Texts.E())
                + Resources2.Texts.MW();

            // For a mandatory update, declining closes the form.
            if (MessageBox.Show(this, message, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                if (mandatory)
                    this.Close();
                return;
            }

            try
            {
                this.StatusLabel.Text = Resources2.Texts.Mw();
                string installer = await this.Subscription.DownloadDocumentAsync(info, Resources2.Texts.MX());

                MessageBox.Show(this, Resources2.Texts.Mx(), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                var waiter = new ProcessWaiter();
                waiter.Process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Arguments = Resources2.Texts.MY() });
                using (waiter.Process)
                {
                    // The wait runs on the thread pool so the UI thread keeps running. If Process
                    // is null, exited is false and no retry follows.
                    bool exited = waiter.Process != null && await System.Threading.Tasks.Task.Run<bool>(waiter.WaitForProcessExit);
                    // On a non-zero exit code, the installer is started once more with other
                    // arguments. The second run is not awaited.
                    if (exited && waiter.Process.ExitCode != 0)
                        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Arguments = Resources2.Texts.My() });
                }

                // The form closes after the installer run unless it was already disposed while
                // waiting.
                if (!this.IsDisposed)
                    this.Close();
            }
            catch (Exception ex)
            {
                // A download or launch failure is reported and shown to the user. For a mandatory
                // update, the form still closes.
                ErrorReporter.ReportException(Resources2.Texts.MZ(), ex, false);
                MessageBox.Show(this, Resources2.Texts.Mz() + ex.Message, this.Text);
                if (mandatory)
                    this.Close();
            }
        }
    }
}
