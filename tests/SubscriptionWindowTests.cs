/*
 * Tests MainForm's settings tab against RefusingServer: the subscription data button, loading a
 * licence file, the periodic check and the filing tool. xUnit builds a new instance for each test.
 * The constructor moves the two data files aside into a backup folder, named by index, and Dispose
 * deletes what the test wrote and moves them back. WithWindow opens the window on the Ui thread
 * with message boxes closed automatically. OnDialog answers the next modal dialog from a timer,
 * since the click that opens it does not return until it closes.
 */
using System.Reflection;
using System.Text.Json;
using App.Resources;
using Resources2;

namespace Agenda.Tests;

/// <summary>
/// The main window's licence panel, update check and filing tool behind the gate, against a refusing service
/// (the files they touch in the data folder are put back as they were).
/// </summary>
public class SubscriptionWindowTests : IDisposable
{
    /// <summary>
    /// Reaches MainForm's private fields and Timer's protected OnTick.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// A licence result marked valid, ending far ahead, handed straight to MainForm so no licence
    /// file is needed.
    /// </summary>
    static readonly LicenseResult Licence = new(true, "", new LicenseData("PTT-Consultazione", "RSSMRA85T10A562S", "Mario Rossi", "PIENA", "2026-01-01", "2099-12-31", "*", "x"));
    /// <summary>
    /// files[1] is the base-folder file naming the filing tool; the last test writes the tool's
    /// path there.
    /// </summary>
    readonly string[] files = { Path.Combine(JsonStorage.Cartella, Texts.Lb()), Path.Combine(ProfileStore.CartellaBase, Texts.Ck()) };
    readonly string backup = Temp.Folder();
    readonly RefusingServer server = new();

    public SubscriptionWindowTests()
    {
        // Each file is moved under its index as name, so Dispose knows where it goes back.
        for (int i = 0; i < files.Length; i++)
            if (File.Exists(files[i])) File.Move(files[i], Path.Combine(backup, i + ""));
        MainForm.IsOfflineMode = true;
    }

    public void Dispose()
    {
        server.Dispose();
        for (int i = 0; i < files.Length; i++)
        {
            // A file absent before the test is deleted and stays absent.
            if (File.Exists(files[i])) File.Delete(files[i]);
            if (File.Exists(Path.Combine(backup, i + ""))) File.Move(Path.Combine(backup, i + ""), files[i]);
        }
    }

    /// <summary>Opens MainForm, with a subscription on the refusing service or without, on its settings tab.</summary>
    void WithWindow(bool subscribed, Action<MainForm> body) => Ui.Run(() =>
    {
        Ui.CloseMessageBoxes();
        // Clearing keeps each test to its own message box texts.
        Ui.Messages.Clear();
        // Without a subscription, no DepositClient is given. With one, it points at the refusing
        // server, with its own temp folder.
        using var form = new MainForm(Licence, subscribed ? new DepositClient(server.Url, Temp.Folder(), "") : null);
        form.Show();
        // Lets the shown window finish loading before its buttons are clicked.
        Application.DoEvents();
        Ui.Find<GlyphButton>(form, Texts.Cb()).PerformClick();
        body(form);
    });

    /// <summary>Answers the next dialog other than the main window and the message boxes.</summary>
    static void OnDialog(Action<Form> answer)
    {
        // The timer runs on the Ui thread, so it ticks inside the modal loop of the dialog that
        // the next click opens.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Skips the main window, hidden forms and message boxes, which Ui's closer handles.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(d => d is not MainForm && d.Visible && d.GetType().Name != "MessageBoxForm");
            if (dialog == null) return;
            // Disposed before answering, so only one dialog is answered.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    [Fact]
    public void SubscriptionDataButtonShowsTheServiceRefusal() => WithWindow(true, form =>
    {
        Ui.Find<GlyphButton>(form, "Dati dell'abbonamento").PerformClick();
        Ui.WaitFor(() => Ui.Messages.Count > 0);
        Assert.Equal(new[] { RefusingServer.Refusal }, Ui.Messages);
    });

    [Fact]
    public void AlteredLicenceFileIsRefusedWithItsReasonAndNotInstalled()
    {
        // The installed licence is kept so the test can check that the refused file did not
        // replace it.
        string file = Path.Combine(Temp.Folder(), "licenza.ptt"), installed = File.Exists(LicenseManager.FileLicenza) ? File.ReadAllText(LicenseManager.FileLicenza) : null;
        // Genuine licence data with a signature not made over it, so the file must be refused as
        // altered.
        File.WriteAllText(file, "{\"contenuto\":\"" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Licence.Dati)) + "\",\"firma\":\"" + Convert.ToBase64String(new byte[256]) + "\"}");
        WithWindow(false, form =>
        {
            OnDialog(dialog =>
            {
                // The file dialog's editable combo box takes the path; its accept button opens it.
                Ui.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                dialog.AcceptButton.PerformClick();
            });
            Ui.Find<GlyphButton>(form, "Carica il file di licenza…").PerformClick();
            Assert.Equal(new[] { Texts.DM() + "Licenza non valida (file alterato)." }, Ui.Messages);
        });
        Assert.Equal(installed, File.Exists(LicenseManager.FileLicenza) ? File.ReadAllText(LicenseManager.FileLicenza) : null);
    }

    [Fact]
    public void UpdateCheckDoesNothingWithoutSubscriptionAndNothingWhenRefused()
    {
        // Runs once without a subscription and once with one.
        foreach (bool subscribed in new[] { false, true })
            WithWindow(subscribed, form =>
            {
                var status = Ui.All(form).OfType<StatusStrip>().Single().Items[0];
                string before = status.Text;
                // The six-hourly timer runs the start checks: the right to file, then a new version.
                var timer = typeof(MainForm).GetField("DailyCheckTimer", Hidden).GetValue(form);
                typeof(System.Windows.Forms.Timer).GetMethod("OnTick", Hidden).Invoke(timer, new object[] { EventArgs.Empty });
                // With a subscription, exactly one request reaches the server; without one, none
                // does.
                Ui.WaitFor(() => server.Requests == (subscribed ? 1 : 0), 10);
                var until = DateTime.Now.AddSeconds(0.5);
                // Another half second lets any late reaction to the refusal appear before the
                // assertions.
                Ui.WaitFor(() => DateTime.Now > until);
                Assert.Empty(Ui.Messages);
                Assert.True(form.Visible);
                Assert.Equal(before, status.Text);
                // The filing button stays disabled: a refusal grants no right to file.
                Assert.False(Ui.Find<GlyphButton>(form, Texts.Ca()).Enabled);
            });
    }

    [Fact]
    public void FilingToolIsAskedForWhenMissingAndStartsWithTheSelectedCase()
    {
        var chosen = new CaseFile { Corte = "Corte di giustizia tributaria di primo grado di Firenze", Registro = "RGR", Numero = "1", Anno = "2024" };
        JsonStorage.SaveEntries(new List<CaseFile> { chosen });
        string folder = Temp.Folder(), tool = Path.Combine(folder, "deposito"), output = Path.Combine(folder, "argomenti");
        // A shell script writes its first argument, with no newline, to output, so the test reads
        // back exactly what the window passed.
        File.WriteAllText(tool, "#!/bin/sh\nprintf %s \"$1\" > " + output + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();
        WithWindow(false, form =>
        {
            // What a licence or subscription granting the right to file sets (none can be granted here).
            typeof(MainForm).GetField("CanSave", Hidden).SetValue(form, true);
            var save = Ui.Find<GlyphButton>(form, Texts.Ca());
            // The button is enabled by hand along with the flag.
            save.Enabled = true;
            Ui.All(form).OfType<CaseBrowserControl>().Single().SelectCase(chosen.Chiave);
            string offered = null;
            OnDialog(dialog => { offered = dialog.Text; dialog.CancelButton.PerformClick(); });
            save.PerformClick();
            // With no tool configured, the click shows message Texts.Cm() and offers a dialog
            // titled Texts.Cn(), which is cancelled.
            Assert.Equal((Texts.Cm(), Texts.Cn()), (Ui.Messages.Single(), offered));

            // Writing the tool's path into files[1] configures it for the second click.
            File.WriteAllText(files[1], tool);
            save.PerformClick();
            Ui.WaitFor(() => File.Exists(output) && File.ReadAllText(output).EndsWith(Texts.Co()));
            // The argument is the Texts.ME() prefix, then a JSON file path, then the Texts.Co()
            // suffix. For example, with a 3-character prefix, a 2-character suffix and a
            // 20-character argument, the path is 15 characters from index 3.
            string argument = File.ReadAllText(output), json = argument.Substring(Texts.ME().Length, argument.Length - Texts.ME().Length - Texts.Co().Length);
            Assert.StartsWith(Texts.ME(), argument);
            Assert.Equal(chosen.Chiave, JsonSerializer.Deserialize<CaseFile>(File.ReadAllText(json)).Chiave);
            File.Delete(json);
        });
    }
}
