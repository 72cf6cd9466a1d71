/*
 * Walks FolderPicker through choosing a case folder among party folders under the practice root,
 * storing the choice, reusing it without a dialog, adding the trimmed subfolder, and forgetting
 * the choice once the folder is deleted.
 */
using App.Resources;

namespace Agenda.Tests;

public class FolderPickerTests
{
    [Fact]
    public void TheCaseFolderIsChosenAmongThePartiesFoldersStoredAndThenReused()
    {
        string root = Temp.Folder();
        foreach (var name in new[] { "ROSSI MARIO - PRATO", "ROSSI MARIO - FIRENZE", "BIANCHI" }) Directory.CreateDirectory(Path.Combine(root, name));
        // The subfolder has spaces around it, which CombineSubfolder trims.
        var settings = new AgendaSettings { CartellaPratiche = root, Sottocartella = " Atti " };
        var pratica = new CaseFile { Corte = "Corte di giustizia tributaria di primo grado di Firenze", Numero = "1", Resistente = "ROSSI MARIO" };
        CaseBrowserTests.WithStoredFiles(() => Ui.Run(() =>
        {
            int dialogs = 0;
            // Confirms the proposed folder (the first row) of each list window that opens.
            using var confirm = new System.Windows.Forms.Timer { Interval = 50 };
            confirm.Tick += (_, _) =>
            {
                // Counts each list window and accepts its default selection.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && Ui.All(f).OfType<ListBox>().Any()).ToList()) { dialogs++; f.DialogResult = DialogResult.OK; }
            };
            confirm.Start();
            using var owner = new Form();

            string chosen = FolderPicker.ChooseClientFolder(owner, pratica, settings, false);
            // The Firenze folder is proposed first because the court is in Firenze.
            Assert.Equal(Path.Combine(root, "ROSSI MARIO - FIRENZE"), chosen);
            Assert.Equal(chosen, FolderPicker.FindSavedFolder(pratica));
            // A second call reuses the stored folder, so the dialog count stays at 1.
            Assert.Equal(chosen, FolderPicker.ChooseClientFolder(owner, pratica, settings, false));
            Assert.Equal(1, dialogs);
            Assert.Equal(Path.Combine(chosen, "Atti"), FolderPicker.CombineSubfolder(chosen, settings));

            Directory.Delete(chosen);
            // A stored folder that no longer exists is not returned.
            Assert.Null(FolderPicker.FindSavedFolder(pratica));
        }));
    }
}
