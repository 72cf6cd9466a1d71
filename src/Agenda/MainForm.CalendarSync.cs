/*
 * Runs a silent calendar sync when automatic sync is on and the client is connected, then builds
 * status text from the result or error, adding an expiry warning. SyncCalendarAsync uses
 * IsPendingRefresh to prevent overlapping runs and refreshes both views in its finally block. The
 * save-button routine enables saving only for a non-empty code with a license or passing
 * subscription.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;
using Texts = Resources2.Texts;

namespace Agenda
{
	public sealed partial class MainForm : Form
	{
		private async Task<string> BuildStatusTextAsync()
		{
			string text;
			if (AgendaSettings.Load().SincronizzaAutomatico && GoogleCalendarClient.Collegato)
			{
				string text2 = Texts.mu();
				try
				{
					// Passing false suppresses message boxes; a null result, from a skipped sync,
					// falls back to a fixed text.
					SyncResult result = await this.SyncCalendarAsync(false);
					text2 = text2 + (result?.ToString() ?? Texts.mV());
				}
				catch (Exception ex)
				{
					ErrorReporter.ReportException(Texts.mv(), ex, false);
					text2 = text2 + Texts.mW() + ex.Message + Texts.mw();
				}
				DateTime? scadenza = GoogleCalendarClient.Scadenza;
				if (scadenza != null)
				{
					DateTime valueOrDefault = scadenza.GetValueOrDefault();
					// Also true for an expiry already past, since the difference is then negative.
					if (valueOrDefault - DateTime.Now < TimeSpan.FromDays(1.0))
					{
						text2 = text2 + Texts.mX() + valueOrDefault.ToString(Texts.Eh()) + Texts.mx();
					}
				}
				text = text2;
			}
			else
			{
				text = Texts.E();
			}
			return text;
		}

		private async Task<SyncResult> SyncCalendarAsync(bool showMessages)
		{
			SyncResult risultato;
			// A sync already in progress makes this return null at once.
			if (this.IsPendingRefresh)
			{
				risultato = null;
			}
			else if (!GoogleCalendarClient.Collegato)
			{
				if (showMessages)
				{
					MessageBox.Show(this, Texts.mY(), base.Text);
				}
				risultato = null;
			}
			else
			{
				this.IsPendingRefresh = true;
				this.StatusLabel.Text = Texts.my();
				try
				{
					SyncResult esito = await this.SyncService.SyncEventsAsync(this.CaseBrowser.Fascicoli.ToList(), AgendaSettings.Load());
					this.StatusLabel.Text = Texts.mZ() + ((esito != null) ? esito.ToString() : null);
					if (showMessages)
					{
						MessageBox.Show(this, Texts.mZ() + ((esito != null) ? esito.ToString() : null), base.Text);
					}
					risultato = esito;
				}
				catch (Exception ex)
				{
					ErrorReporter.ReportException(Texts.mz(), ex, false);
					this.StatusLabel.Text = Texts.NA();
					if (showMessages)
					{
						MessageBox.Show(this, Texts.Na() + ex.Message + Texts.NB(), base.Text);
					}
					// Rethrowing lets BuildStatusTextAsync append the message; finally still
					// clears the flag.
					throw;
				}
				finally
				{
					this.IsPendingRefresh = false;
					this.CalendarView.RefreshStatus();
					this.RecordsView.Refresh();
				}
			}
			return risultato;
		}

		private async Task RefreshSaveButtonTooltipAsync()
		{
			string text = this.License.Dati?.CodiceFiscale ?? Texts.E();
			// Short-circuiting skips the subscription check when the code is empty or locally
			// licensed.
			bool flag = text != Texts.E() && (LicenseManager.IsLicensedTo(text) || (this.Subscription != null && await this.Subscription.CheckSubscriptionAsync()));
			this.CanSave = flag;
			// A hidden button stays disabled even when saving is allowed.
			this.SaveButton.Enabled = this.SaveButton.Visible && this.CanSave;
			this.HintTooltip.SetToolTip(this.SaveButton, this.CanSave ? Texts.Nc() : (Texts.Nb() + text + Texts.NC()));
		}
	}
}
