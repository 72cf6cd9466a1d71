/*
 * Does all its work in the save button's Click handler. The handler checks both boxes and shows a
 * progress text. It then awaits the reimposta callback with the current and new password. A null
 * result closes the dialog with OK. Any other result, or an exception's message, goes to the
 * status line in red, and the user can try again.
 */
using PttStile;

namespace Agenda;

/// <summary>Finestra modale per cambiare la password dell'abbonamento: invia la password attuale
/// e quella nuova al servizio e si chiude con OK solo se il servizio le accetta.</summary>
public sealed class ChangePasswordForm : Form
{
    private readonly TextBox currentBox = new() { UseSystemPasswordChar = true, MaxLength = 200, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly TextBox newBox = new() { UseSystemPasswordChar = true, MaxLength = 200, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    /// <summary>
    /// One label shows three messages: the warning for an unfilled box, the progress text in a
    /// muted colour, and the refusal in red.
    /// </summary>
    private readonly Label statusLabel = new()
    {
        AutoSize = false,
        Height = 40,
        Dock = DockStyle.Bottom,
        ForeColor = Theme.DangerText,
        Padding = new Padding(16, 4, 16, 0)
    };

    /// <param name="reimposta">invia identificativo e codice; null se il servizio accetta, altrimenti il suo messaggio</param>
    public ChangePasswordForm(Func<string, string, Task<string?>> reimposta)
    {
        Text = "Cambio password";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 220);
        BackColor = Color.White;
        Font = Theme.CreateFont(9.5f);

        // Controls.Add fills the two columns row by row, so each label lands in the 150-pixel
        // column, left of its box.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 14, 16, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (label, box) in new[] { ("Password attuale", currentBox), ("Nuova password", newBox) })
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Font = Theme.CreateFallbackFont(9.5f), Padding = new Padding(0, 6, 0, 0) });
            box.Margin = new Padding(0, 3, 0, 3);
            layout.Controls.Add(box);
        }

        var saveButton = new GlyphButton(Resources2.Texts.aA(), Glifo.Chiave) { IsPrimary = true };
        var cancelButton = new GlyphButton(Resources2.Texts.aa(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        // The RightToLeft flow puts cancel, added first, at the far right and save to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 4, 12, 10) };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(saveButton);
        // Docking runs in reverse of the adding order. The buttons dock first at the very bottom,
        // the status label docks just above them, and the layout fills what remains.
        Controls.Add(layout);
        Controls.Add(statusLabel);
        Controls.Add(buttons);
        AcceptButton = saveButton;
        CancelButton = cancelButton;
        saveButton.Click += async (_, _) =>
        {
            if (currentBox.Text == Resources2.Texts.E() || newBox.Text == Resources2.Texts.E())
            {
                statusLabel.Text = Resources2.Texts.pS();
                return;
            }
            // The button stays disabled during the await, so Enter or a second click cannot send
            // another request while one is running.
            saveButton.Enabled = false;
            statusLabel.ForeColor = Theme.TextMuted;
            statusLabel.Text = Resources2.Texts.ps();
            string? error;
            // As in ConfigurationDialog, a thrown exception is shown like the service's refusal.
            try { error = await reimposta(currentBox.Text, newBox.Text); }
            catch (Exception ex) { error = ex.Message; }
            if (error == null)
            {
                // Setting DialogResult closes the modal dialog, so the button is never re-enabled
                // after a success.
                DialogResult = DialogResult.OK;
                return;
            }
            statusLabel.ForeColor = Theme.DangerText;
            statusLabel.Text = error;
            saveButton.Enabled = true;
        };
    }
}
