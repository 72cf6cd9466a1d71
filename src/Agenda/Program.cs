using App.Resources;

namespace Agenda;

internal static class Program
{
    /// <summary>
    /// Avvio: licenza firmata valida, altrimenti stato dell'abbonamento e, se non consentito, la finestra di attivazione.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        AppStartup.Initialize();
        if (!WebViewPrerequisites.CheckPrerequisites()) return;
        LicenseResult licenza = LicenseManager.LoadLicense();
        if (licenza.Valida)
        {
            // MainForm(licenza) comes with the main window's issue.
            return;
        }
        DepositClient client = new();
        LicenseStatus stato = Task.Run(client.GetStatusAsync).GetAwaiter().GetResult();
        if (stato.Consentito)
        {
            // MainForm(new LicenseResult(true, "", client.BuildInvoice(stato)), client) comes with the main window's issue.
            return;
        }
        using ActivationForm form = new(client, stato);
        if (form.ShowDialog() != DialogResult.OK) return;
        // MainForm(form.Licenza, client) comes with the main window's issue.
    }
}
