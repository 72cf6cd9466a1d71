/*
 * Checks that the configuration dialog refuses to save while required fields are empty, then
 * passes trimmed values to the saver callback, keeps them in Dati and closes with OK.
 */
using Resources2;

namespace Agenda.Tests;

public class ConfigurationDialogTests
{
    [Fact]
    public void SaveAsksForTheRequiredFieldsThenHandsAllValuesToTheSaverAndKeepsThem()
    {
        Ui.Run(() =>
        {
            var saved = new List<Dictionary<string, string>>();
            // One field is prefilled with spaces around it, and the saver returns a null result,
            // after which the dialog ends with OK as asserted below.
            using var dialog = new ConfigurationDialog("t", new() { [Texts.o()] = "RSSMRA85T10A562S", [Texts.P()] = " Mario " },
                values => { saved.Add(values); return Task.FromResult<string>(null); });
            dialog.Show();
            var save = Ui.Find<GlyphButton>(dialog, Texts.aA());
            save.PerformClick();
            // The first click, with required fields empty, never reaches the saver and shows the
            // warning label instead.
            Assert.Empty(saved);
            Assert.Contains(Ui.All(dialog).OfType<Label>(), l => l.Text == Texts.pS());

            var boxes = Ui.All(dialog).OfType<TextBox>().ToList();
            boxes.Where(b => b.Text == "").ToList().ForEach(b => b.Text = "A");
            // Emptying the third box after the fill still lets the save through, so that field is
            // optional, and Dati keeps it as an empty string.
            boxes[2].Text = "";
            save.PerformClick();
            // " Mario " reaches the saver trimmed.
            Assert.Equal("Mario", saved.Single()[Texts.P()]);
            Assert.Equal(("RSSMRA85T10A562S", "", ""), (dialog.Dati[Texts.o()], dialog.Dati[Texts.R()], dialog.Dati[Texts.Lx()]));
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        });
    }
}
