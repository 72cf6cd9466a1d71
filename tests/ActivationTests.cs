/*
 * Each test opens ActivationForm on a DepositClient aimed at a RefusingServer inside Ui.Run. It
 * clicks a GlyphButton found by its text, waits for the first captured message-box text and checks
 * it. The first test also checks what the server received.
 */
using Resources2;

namespace Agenda.Tests;

public class ActivationTests
{
    [Fact]
    public void RegistrationWithEmptyNameShowsTheFormMessageAndSendsNothing()
    {
        using var server = new RefusingServer();
        var folder = Temp.Folder();
        Ui.Run(() =>
        {
            Ui.CloseMessageBoxes();
            var client = new DepositClient(server.Url, folder, "");
            using var form = new ActivationForm(client, null);
            form.Show();
            // The list is cleared after Show, so only messages raised by the click are checked.
            Ui.Messages.Clear();
            Ui.Find<GlyphButton>(form, Texts.BL()).PerformClick();
            Ui.WaitFor(() => Ui.Messages.Count > 0);
            Assert.Equal(Texts.lB(), Ui.Messages[0]);
            // No request reached the server: the empty-name check stops the registration before
            // anything is sent.
            Assert.Equal(0, server.Requests);
        });
    }

    [Fact]
    public void SignInReachesTheClientAndEndsInTheFormError()
    {
        using var server = new RefusingServer();
        var folder = Temp.Folder();
        Ui.Run(() =>
        {
            Ui.CloseMessageBoxes();
            var client = new DepositClient(server.Url, folder, "");
            using var form = new ActivationForm(client, null);
            form.Show();
            Ui.All(form).OfType<TabControl>().Single().SelectedIndex = 1;
            // The first box is taken as the 16-character box in a two-column table, and the
            // password box as the last masked box of the form.
            Ui.All(form).OfType<TextBox>().First(b => b.MaxLength == 16 && b.Parent is TableLayoutPanel { ColumnCount: 2 }).Text = "RSSMRA85T10A562S";
            Ui.All(form).OfType<TextBox>().Last(b => b.UseSystemPasswordChar).Text = "segreta";
            Ui.Messages.Clear();
            Ui.Find<GlyphButton>(form, Texts.BN()).PerformClick();
            Ui.WaitFor(() => Ui.Messages.Count > 0);
            // The request body's media type is a hidden string, so the request ends before it is sent.
            Assert.StartsWith(Texts.pw(), Ui.Messages[0]);
            Assert.NotEqual(Texts.lb(), Ui.Messages[0]);
        });
    }
}
