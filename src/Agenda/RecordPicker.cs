/*
 * Shows a modal dialog listing subscriptions and returns the id of the one the user picks. The
 * list has three columns (Nome, CodiceFiscale, Descrizione), and the row whose Id matches
 * selectedId starts out selected. The button that closes the dialog decides the result: OK returns
 * the selected row's id, Ignore returns the text from Resources2.Texts.E(), and anything else
 * returns null.
 */
using App.Resources;

namespace Agenda;

public static class RecordPicker
{
	public static string? ShowPicker(IWin32Window? owner, List<Subscription> records, string selectedId)
	{
		using Form dialog = new Form
		{
			Text = Resources2.Texts.DZ(),
			Size = new System.Drawing.Size(720, 420),
			StartPosition = FormStartPosition.CenterParent,
			Padding = new Padding(12)
		};
		Theme.ApplyFormStyle(dialog);
		Label label = new Label
		{
			Dock = DockStyle.Top,
			AutoSize = true,
			Padding = new Padding(2, 0, 2, 10),
			Text = Resources2.Texts.Dz()
		};
		ListView list = new ListView
		{
			Dock = DockStyle.Fill,
			View = System.Windows.Forms.View.Details,
			FullRowSelect = true,
			MultiSelect = false,
			HideSelection = false,
			Font = Theme.CreateFont(10.5f)
		};
		list.Columns.Add(Resources2.Texts.cn(), 260);
		list.Columns.Add(Resources2.Texts.O(), 170);
		list.Columns.Add(Resources2.Texts.Bx(), 240);
		foreach (Subscription item in records)
		{
			// Each row keeps the record's Id in Tag, and the final return casts it back to string,
			// so Tag must always hold a string.
			ListViewItem listViewItem = new ListViewItem(new string[3] { item.Nome, item.CodiceFiscale, item.Descrizione })
			{
				Tag = item.Id
			};
			list.Items.Add(listViewItem);
			if (item.Id == selectedId)
			{
				listViewItem.Selected = true;
			}
		}
		// If selectedId matched no record, the first row is selected so OK still returns an id; an
		// empty records list leaves nothing selected, and OK then returns null.
		if (list.SelectedItems.Count == 0 && list.Items.Count > 0)
		{
			list.Items[0].Selected = true;
		}
		// Double-clicking accepts the dialog with the row just clicked, the same as pressing the
		// confirm button.
		list.DoubleClick += delegate
		{
			dialog.DialogResult = DialogResult.OK;
			dialog.Close();
		};
		FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom,
			AutoSize = true,
			FlowDirection = FlowDirection.RightToLeft,
			Padding = new Padding(0, 8, 0, 0)
		};
		GlyphButton confirmButton = new GlyphButton(Resources2.Texts.dA(), PttStile.Glifo.Chiave)
		{
			IsPrimary = true,
			DialogResult = DialogResult.OK
		};
		GlyphButton cancelButton = new GlyphButton(Resources2.Texts.aa(), PttStile.Glifo.Nessuno)
		{
			DialogResult = DialogResult.Cancel
		};
		GlyphButton ignoreButton = new GlyphButton(Resources2.Texts.co(), PttStile.Glifo.Licenza)
		{
			DialogResult = DialogResult.Ignore
		};
		flowLayoutPanel.Controls.AddRange(new Control[3] { confirmButton, cancelButton, ignoreButton });
		// The Fill list is added before the Top label and Bottom panel so docking lays it out last
		// and it takes only the space they leave.
		dialog.Controls.Add(list);
		dialog.Controls.Add(label);
		dialog.Controls.Add(flowLayoutPanel);
		dialog.AcceptButton = confirmButton;
		dialog.CancelButton = cancelButton;
		DialogResult dialogResult = ((owner == null) ? dialog.ShowDialog() : dialog.ShowDialog(owner));
		if (dialogResult == DialogResult.Ignore)
		{
			// Ignore is checked before OK, so this result never depends on what is selected.
			return Resources2.Texts.E();
		}
		if (dialogResult != DialogResult.OK || list.SelectedItems.Count == 0)
		{
			return null;
		}
		return (string)list.SelectedItems[0].Tag;
	}
}
