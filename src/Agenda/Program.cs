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
            Application.Run(new MainForm(licenza));
            return;
        }
        DepositClient client = new();
        LicenseStatus stato = Task.Run(client.GetStatusAsync).GetAwaiter().GetResult();
        if (stato.Consentito)
        {
            Application.Run(new MainForm(new LicenseResult(true, "", client.BuildInvoice(stato)), client));
            return;
        }
        using ActivationForm form = new(client, stato);
        if (form.ShowDialog() != DialogResult.OK) return;
        Application.Run(new MainForm(form.Licenza, client));
    }
}
