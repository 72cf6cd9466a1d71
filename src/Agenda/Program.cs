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
        ErrorReporter.Install(ex => MessageBox.Show(Resources2.Texts.lQ() + ex.Message));
        // Without a profile on the command line, the stored profiles are offered first: their folder holds the data and the licence.
        if (ProfileStore.DaScegliere && ProfileStore.ReadProfiles() is { Count: > 0 } profili)
        {
            string? scelto = RecordPicker.ShowPicker(null, profili, ProfileStore.Attivo);
            if (scelto == null) return;
            ProfileStore.WithTemporaryProfile(scelto);
        }
        DepositClient client = new();
        ErrorReporter.Configure(Resources2.Texts.F(), AppInfo.Versione, Resources2.Texts.f(), LicenseManager.CartellaDati, () => client.TokenSegnalazioni, () => client.Installazione);
        _ = ErrorReporter.UploadPendingAsync();
        if (!WebViewPrerequisites.CheckPrerequisites()) return;
        LicenseResult licenza = LicenseManager.LoadLicense();
        if (licenza.Valida)
        {
            Application.Run(new MainForm(licenza));
            return;
        }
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
