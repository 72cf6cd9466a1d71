using System.Drawing;
using System.Windows.Forms;
using Agenda;
using PttStile;

namespace App.Resources;

/// <summary>
/// Sezione con titolo e icona che dispone le proprie voci in verticale
/// nel FlowLayoutPanel Body.
/// </summary>
public class SectionPanel : TitledPanel {
    public FlowLayoutPanel Body;

    public SectionPanel(string titolo, Glifo icona) : base(titolo, icona) {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Must be set before UpdatePadding below. The base constructor already computed padding
        // with BottomOffset 0.
        BottomOffset = 12;

        // Docked top and auto-sized, so the section grows and shrinks with its items.
        Body = new FlowLayoutPanel {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White,
            Font = Theme.CreateFont(9.5f)
        };
        Controls.Add(Body);
        UpdatePadding();
    }
}
