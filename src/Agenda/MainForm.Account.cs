/*
 * Account actions and status display for the main window: download progress in the status bar,
 * one-time code requests, the password-change dialog, session clearing on a confirmed exit, and
 * license activation from a chosen file. Results are shown in message boxes titled with the form's
 * caption.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;
using PttConsultazione;

namespace Agenda;

public sealed partial class MainForm : Form
{
	private void ShowProgress(DownloadProgress progress)
	{
		// A positive total gives a determinate bar whose label counts the item in progress as
		// Fatte+1, capped at Totale, so Fatte=3 of Totale=3 reads 3, not 4.
		if (progress.Totale > 0)
		{
			ProgressIndicator.Style = ProgressBarStyle.Continuous;
			ProgressIndicator.Maximum = progress.Totale;
			ProgressIndicator.Value = Math.Min(progress.Fatte, progress.Totale);
			StatusLabel.Text = $"{Resources2.Texts.Dh()}{Math.Min(progress.Fatte + 1, progress.Totale)}{Resources2.Texts.DI()}{progress.Totale}{Resources2.Texts.BT()}{progress.Testo}";
			return;
		}
		// An unknown (non-positive) total switches to a marquee animation.
		ProgressIndicator.Style = ProgressBarStyle.Marquee;
		StatusLabel.Text = Resources2.Texts.Di() + progress.Testo;
	}

	private void ShowStatus(DownloadProgress progress)
	{
		StatusLabel.Text = Resources2.Texts.DJ() + progress.Testo;
	}

	private Task<string> DownloadTextAsync()
	{
		return Subscription.RequestOtpAsync(Resources2.Texts.Dj());
	}

	private void OnChangePasswordClick(object? sender, EventArgs e)
	{
		using ChangePasswordForm changePasswordForm = new ChangePasswordForm(Subscription.RequestResetAsync);

		if (changePasswordForm.ShowDialog(this) == DialogResult.OK)
		{
			MessageBox.Show(this, Resources2.Texts.DK(), Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	private void OnExitClick(object? sender, EventArgs e)
	{
		if (MessageBox.Show(this, Resources2.Texts.Dk(), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
		{
			return;
		}

		// Runs only after a Yes answer, before the form closes.
		Subscription.ClearSession();
		MessageBox.Show(this, Resources2.Texts.DL(), Text);
		Close();
	}

	private void OnBrowseClick(object? sender, EventArgs e)
	{
		using OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Filter = Resources2.Texts.Dl();

		if (openFileDialog.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}

		LicenseResult licenseResult = LicenseManager.Activate(openFileDialog.FileName);
		// A failed activation appends the result's reason.
		MessageBox.Show(this, licenseResult.Valida ? Resources2.Texts.Dm() : (Resources2.Texts.DM() + licenseResult.Motivo), Text);
	}
}
