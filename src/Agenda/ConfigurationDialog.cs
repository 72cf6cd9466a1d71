/*
 * Edits a key/value record in a modal form. The constructor fills a two-column grid from the
 * incoming dictionary: a read-only value, ten text boxes and a preset combo box. A status line and
 * Save/Cancel buttons sit along the bottom. On Save it gathers the trimmed texts, the chosen
 * preset code and the read-only value into a new dictionary, checks the required fields, then
 * awaits the caller's save delegate. A null result copies the values into Dati and closes with OK;
 * any returned or thrown message appears in the status line and Save is re-enabled. Dati stays
 * empty unless a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PttStile;

namespace Agenda;

/// <summary>Finestra modale di modifica nello stile delle finestre del programma:
/// sfondo bianco, pulsanti con glifo, messaggi nella finestra stessa.</summary>
public sealed class ConfigurationDialog : Form
{
    /// <summary>
    /// The combo box items follow this order, so the selected index maps straight back to an entry,
    /// and its Codice is what gets saved.
    /// </summary>
    public static readonly (string Codice, string Descrizione)[] PresetChoices =
    {
        (Resources2.Texts.E(), Resources2.Texts.aB()),
        (Resources2.Texts.ab(), Resources2.Texts.aC()),
        (Resources2.Texts.ac(), Resources2.Texts.aD()),
        (Resources2.Texts.ad(), Resources2.Texts.aE()),
        (Resources2.Texts.ae(), Resources2.Texts.aF())
    };

    /// <summary>
    /// Filled by the constructor loop; on Save every entry becomes a key of the result, so all ten
    /// field keys are always sent.
    /// </summary>
    private readonly Dictionary<string, TextBox> textBoxes = new();
    private readonly ComboBox choiceComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Shows validation, progress and save errors; its ForeColor is switched between muted and
    /// danger to match the message.
    /// </summary>
    private readonly Label statusLabel = new()
    {
        AutoSize = false,
        Height = 40,
        Dock = DockStyle.Bottom,
        ForeColor = Theme.DangerText,
        Padding = new Padding(16, 4, 16, 0)
    };
    private readonly Dictionary<string, string> values = new();

    /// <summary>
    /// Returns the same dictionary instance the Save handler fills, not a copy.
    /// </summary>
    public Dictionary<string, string> Dati => values;

    /// <summary>
    /// salva returns null on success or a message to display; an exception it throws is handled
    /// like a returned message.
    /// </summary>
    public ConfigurationDialog(
        string titolo,
        Dictionary<string, string> dati,
        Func<Dictionary<string, string>, Task<string>> salva)
    {
        Text = titolo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 560);
        BackColor = Color.White;
        Font = Theme.CreateFont(9.5f);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16, 14, 16, 0)
        };
        // Column 0 is a fixed 170 px for captions; column 1 takes the rest.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        void AddRow(string label, Control control)
        {
            // RowCount++ yields the old count, so the first row lands at index 0 and each call
            // appends below.
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var caption = new Label
            {
                Text = label,
                AutoSize = true,
                Font = Theme.CreateFallbackFont(9.5f),
                Padding = new Padding(0, 6, 0, 0)
            };
            layout.Controls.Add(caption, 0, row);
            control.Margin = new Padding(0, 3, 0, 3);
            layout.Controls.Add(control, 1, row);
        }

        // This value cannot be edited; on Save it is copied back from dati, not read from this
        // label.
        AddRow(Resources2.Texts.O(), new Label
        {
            Text = dati.GetValueOrDefault(Resources2.Texts.o(), Resources2.Texts.E()),
            AutoSize = true,
            Padding = new Padding(0, 6, 0, 0),
            ForeColor = Theme.TextMuted
        });

        var fields = new (string Chiave, string Etichetta)[]
        {
            (Resources2.Texts.P(), Resources2.Texts.p()),
            (Resources2.Texts.Q(), Resources2.Texts.q()),
            (Resources2.Texts.R(), Resources2.Texts.r()),
            (Resources2.Texts.S(), Resources2.Texts.s()),
            (Resources2.Texts.T(), Resources2.Texts.t()),
            (Resources2.Texts.U(), Resources2.Texts.u()),
            (Resources2.Texts.V(), Resources2.Texts.v()),
            (Resources2.Texts.W(), Resources2.Texts.w()),
            (Resources2.Texts.X(), Resources2.Texts.x()),
            (Resources2.Texts.Y(), Resources2.Texts.y())
        };
        foreach (var (key, label) in fields)
        {
            var textBox = new TextBox
            {
                Text = dati.GetValueOrDefault(key, Resources2.Texts.E()),
                MaxLength = key == Resources2.Texts.S() ? 300 : key == Resources2.Texts.T() ? 5 : key == Resources2.Texts.V() ? 2 : 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            if (key == Resources2.Texts.V()) textBox.CharacterCasing = CharacterCasing.Upper;
            textBoxes[key] = textBox;
            AddRow(label, textBox);
        }
        // Each item is the description, plus the code between bX() and bx() unless the code equals
        // E().
        choiceComboBox.Items.AddRange(PresetChoices.Select(choice => choice.Descrizione + (choice.Codice == Resources2.Texts.E() ? "" : Resources2.Texts.bX() + choice.Codice + Resources2.Texts.bx())).ToArray());
        // FindIndex gives -1 when the stored Lx() code matches no preset; Math.Max turns that into
        // 0, so the first preset is selected.
        choiceComboBox.SelectedIndex = Math.Max(0,
            Array.FindIndex(PresetChoices, choice => choice.Codice == dati.GetValueOrDefault(Resources2.Texts.Lx(), Resources2.Texts.E())));
        AddRow(Resources2.Texts.Z(), choiceComboBox);

        // The note goes in column 1 only, with no caption; MaximumSize width 360 and height 0 lets
        // it wrap.
        int noteRow = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Text = Resources2.Texts.z(),
            AutoSize = true,
            MaximumSize = new Size(360, 0),
            ForeColor = Theme.TextMuted,
            Padding = new Padding(0, 6, 0, 0)
        }, 1, noteRow);

        var saveButton = new GlyphButton(Resources2.Texts.aA(), Glifo.Salva) { IsPrimary = true };

        var cancelButton = new GlyphButton(Resources2.Texts.aa(), Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 4, 12, 10)
        };

        // With RightToLeft flow the first control added sits rightmost, so Cancel is at the right
        // edge and Save to its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(saveButton);
        // Docking runs in reverse add order: the buttons take the bottom edge, the status line
        // sits above them and the Fill layout gets what remains.
        Controls.Add(layout);
        Controls.Add(statusLabel);
        Controls.Add(buttons);
        CancelButton = cancelButton;
        saveButton.Click += async (_, _) =>
        {
            // Trimming makes whitespace-only entries fail the required-field check below.
            var fieldValues = textBoxes.ToDictionary(pair => pair.Key, pair => pair.Value.Text.Trim());
            // Math.Max guards against a SelectedIndex of -1.
            fieldValues[Resources2.Texts.Lx()] = PresetChoices[Math.Max(0, choiceComboBox.SelectedIndex)].Codice;
            fieldValues[Resources2.Texts.o()] = dati.GetValueOrDefault(Resources2.Texts.o(), Resources2.Texts.E());
            // Nine fields are required; R() is the only field that may stay blank.
            if (fieldValues[Resources2.Texts.P()] == Resources2.Texts.E() || fieldValues[Resources2.Texts.Q()] == Resources2.Texts.E() ||
                fieldValues[Resources2.Texts.W()] == Resources2.Texts.E() || fieldValues[Resources2.Texts.X()] == Resources2.Texts.E() || fieldValues[Resources2.Texts.Y()] == Resources2.Texts.E() ||
                fieldValues[Resources2.Texts.S()] == Resources2.Texts.E() || fieldValues[Resources2.Texts.T()] == Resources2.Texts.E() ||
                fieldValues[Resources2.Texts.U()] == Resources2.Texts.E() || fieldValues[Resources2.Texts.V()] == Resources2.Texts.E())
            {
                statusLabel.Text = Resources2.Texts.pS();
                return;
            }
            // Keeps a second click from starting another save while the await is pending.
            saveButton.Enabled = false;
            statusLabel.ForeColor = Theme.TextMuted;
            statusLabel.Text = Resources2.Texts.ps();
            string error = null;
            try { error = await salva(fieldValues); }
            catch (Exception ex) { error = ex.Message; }
            // Only null means success; any other string, even an empty one, keeps the dialog open
            // and is shown.
            if (error == null)
            {
                // Copies into the existing dictionary, so Dati keeps returning the same instance.
                foreach (var pair in fieldValues) values[pair.Key] = pair.Value;
                // Setting DialogResult closes the modal form.
                DialogResult = DialogResult.OK;
            }
            else
            {
                statusLabel.ForeColor = Theme.DangerText;
                statusLabel.Text = error;
                saveButton.Enabled = true;
            }
        };
    }
}
