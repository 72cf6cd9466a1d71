/*
 * Tests that ScheduleView hides past hearings until its only checkbox is ticked, and that a double
 * click on a row raises FascicoloRichiesto with that case's key. CaseHearing.HearingPattern is a
 * static field read through reflection, so a known regex replaces it for the test. The old value
 * is put back in finally, because other tests see the same field. The controls are built inside
 * Ui.Run, on the test STA thread.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace Agenda.Tests;

public class ScheduleViewTests
{
    [Fact]
    public void PastHearingsShowOnlyWhenAskedAndDoubleClickAsksForTheirCase()
    {
        // The portal's hearing pattern is a hidden string: one of the same groups (day, hour, minute, section, text) stands in.
        var pattern = typeof(CaseHearing).GetField(nameof(CaseHearing.HearingPattern));
        // The old value is kept for the finally block.
        var hidden = pattern.GetValue(null);
        // Groups are date, optional hour and minute, section, and the rest. The past hearing
        // leaves out the ORE part, so the optional group is exercised.
        pattern.SetValue(null, new Regex(@"^UDIENZA (\S+)(?: ORE (\d+):(\d+))? SEZ\. (\S*) (.*)$"));
        try
        {
            CaseFile future = new() { Numero = "1", Eventi = { new CaseEvent { Descrizione = "UDIENZA 10/03/2099 ORE 9:30 SEZ. 2 trattazione" } } };
            CaseFile past = new() { Numero = "2", Eventi = { new CaseEvent { Descrizione = "UDIENZA 10/03/2001 SEZ. 1 trattazione" } } };
            Ui.Run(() =>
            {
                using var form = new Form { Size = new Size(1200, 800) };
                var view = new ScheduleView();
                form.Controls.Add(view);
                form.Show();
                var grid = Ui.All(view).OfType<DataGridView>().Single();
                string asked = null;
                view.FascicoloRichiesto += (_, key) => asked = key;

                view.SetItems(new[] { future, past });
                // By default, only the future hearing gives a row.
                Assert.Equal(1, grid.Rows.Count);
                Ui.All(view).OfType<CheckBox>().Single().Checked = true;
                Assert.Equal(2, grid.Rows.Count);
                // Rows come earliest first: the past case, then the future one.
                Assert.Equal(new[] { past.Rg, future.Rg }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[Resources2.Texts.dD()].Value));

                // OnCellDoubleClick is protected, so it is called through reflection. Column 1,
                // row 0 is the past case's row once the rows are sorted.
                typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(1, 0) });
                Assert.Equal(past.Chiave, asked);
            });
        }
        finally { pattern.SetValue(null, hidden); }
    }
}
