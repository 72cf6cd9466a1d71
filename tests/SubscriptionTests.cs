/*
 * Tests two dialogs that take an async callback in place of a service. ChangePasswordForm calls
 * its callback only when both password boxes are filled, and shows the text the callback returns
 * without closing with OK. ConfigurationDialog refuses an empty required field and shows an error
 * label. Once the field is filled, it passes every value to its callback and closes with OK when
 * the callback returns null.
 */
using Resources2;

namespace Agenda.Tests;

public class SubscriptionTests
{
    [Fact]
    public void ChangePasswordSendsBothFieldsAndShowsTheRefusal()
    {
        // Records each call; the callback answers with the refusal text.
        var sent = new List<(string, string)>();
        Ui.Run(() =>
        {
            using var form = new ChangePasswordForm((current, next) => { sent.Add((current, next)); return Task.FromResult(RefusingServer.Refusal); });
            form.Show();
            var boxes = Ui.All(form).OfType<TextBox>().ToList();
            var save = Ui.Find<GlyphButton>(form, Texts.aA());
            boxes[0].Text = "vecchia";
            // The new password box is still empty, so this click must not reach the callback.
            save.PerformClick();
            Assert.Empty(sent);
            boxes[1].Text = "nuova";
            save.PerformClick();
            // Save comes back enabled once the async callback has ended; WaitFor pumps messages so
            // that continuation can run.
            Ui.WaitFor(() => save.Enabled);
            Assert.Equal(("vecchia", "nuova"), sent.Single());
            Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Text == RefusingServer.Refusal);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
    }

    [Fact]
    public void SubscriptionDataRefuseAnEmptyRequiredFieldAndSaveThroughTheCallback()
    {
        // Every field is set to "X", so only the field emptied below can fail.
        var data = new[] { Texts.P(), Texts.Q(), Texts.R(), Texts.S(), Texts.T(), Texts.U(), Texts.V(), Texts.W(), Texts.X(), Texts.Y() }.ToDictionary(k => k, k => "X");
        // The Texts.o() field gets a value in tax-code form instead of "X"; the save must pass it
        // on unchanged.
        data[Texts.o()] = "RSSMRA85T10A562S";
        Dictionary<string, string> saved = null;
        Ui.Run(() =>
        {
            using var dialog = new ConfigurationDialog("dati", data, values => { saved = values; return Task.FromResult<string>(null); });
            dialog.Show();
            // The first text box is the field saved under Texts.P(), as the assertion further down
            // checks.
            var name = Ui.All(dialog).OfType<TextBox>().First();
            name.Text = "";
            Ui.Find<GlyphButton>(dialog, Texts.aA()).PerformClick();
            Assert.Null(saved);
            Assert.Contains(Ui.All(dialog).OfType<Label>(), l => l.Text == Texts.pS());
            name.Text = "Mario";
            Ui.Find<GlyphButton>(dialog, Texts.aA()).PerformClick();
            // The callback returns null, which lets the dialog save and close with OK.
            Ui.WaitFor(() => saved != null);
            Assert.Equal("Mario", saved[Texts.P()]);
            Assert.Equal(data[Texts.o()], saved[Texts.o()]);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        });
    }
}
