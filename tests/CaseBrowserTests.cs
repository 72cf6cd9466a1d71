/*
 * Tests CaseBrowserControl on case files saved through JsonStorage. WithStoredFiles runs the test
 * on its own empty set of stored files and then puts the originals back. The test reads the grid's
 * bound rows to follow each case's unread flag as the mark-read buttons are pressed.
 */
using System.Data;
using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class CaseBrowserTests
{
    /// <summary>Runs body on stored data files of its own, putting back the ones it found.</summary>
    internal static void WithStoredFiles(Action body)
    {
        var names = new[] { Texts.Lb(), Texts.LC(), Texts.Ld(), Texts.LE() }.Select(n => Path.Combine(JsonStorage.Cartella, n)).ToList();
        // The original contents are read into memory before anything is deleted. The finally block
        // deletes the test's files and rewrites only the kept ones, so files that did not exist
        // before stay absent.
        var kept = names.Where(File.Exists).ToDictionary(n => n, File.ReadAllBytes);
        try { names.ForEach(File.Delete); body(); }
        finally { names.ForEach(File.Delete); foreach (var k in kept) File.WriteAllBytes(k.Key, k.Value); }
    }

    static CaseFile Case(string numero, string luogo, string novita) => new()
    {
        Corte = "Corte di giustizia tributaria di primo grado di " + luogo, Registro = "RGR", Numero = numero, Anno = "2024", UltimaNovita = novita
    };

    [Fact]
    public void StoredCasesShowAsRowsAndAreMarkedReadOneOrAllAndCourtsAreOffered()
    {
        // c has a null UltimaNovita, and the grid shows it as not unread from the start.
        CaseFile a = Case("1", "Firenze", "0"), b = Case("2", "Prato", "0"), c = Case("3", "Firenze", null);
        WithStoredFiles(() => Ui.Run(() =>
        {
            JsonStorage.SaveEntries(new List<CaseFile> { a, b, c });
            using var form = new Form { Size = new Size(1200, 800) };
            var view = new CaseBrowserControl();
            form.Controls.Add(view);
            form.Controls.Add(view.LayoutPanel);
            form.Show();
            view.ReloadCases();
            var courts = Ui.All(view.LayoutPanel).OfType<StyledComboBox>().First();
            var grid = Ui.All(view).OfType<DataGridView>().First(g => g.DataSource != null);
            // Finds the bound row whose Texts.dk() column equals the case's Chiave and reads its
            // Texts.dL() column as the unread flag.
            Func<CaseFile, bool> unread = f => (bool)grid.Rows.Cast<DataGridViewRow>().Select(r => (DataRowView)r.DataBoundItem).Single(r => (string)r[Texts.dk()] == f.Chiave)[Texts.dL()];

            Assert.Equal(3, grid.Rows.Count);
            Assert.Equal(new[] { true, true, false }, new[] { a, b, c }.Select(unread));
            // The two Firenze cases give a single court entry, which follows the Texts.ED() item.
            Assert.Equal(new object[] { Texts.ED(), "CGT I Firenze", "CGT I Prato" }, courts.Items.Cast<object>());

            view.SelectCase(b.Chiave);
            Assert.Equal(b.Chiave, view.GetSelectedCase().Chiave);
            // Texts.dV() marks only the selected case, b, as read. Later, Texts.dv() marks all
            // cases as read.
            Ui.Find<GlyphButton>(view.LayoutPanel, Texts.dV()).PerformClick();
            Assert.Equal(new[] { true, false, false }, new[] { a, b, c }.Select(unread));

            // The read stamps are stored: a reload keeps them.
            view.ReloadCases();
            Assert.Equal(new[] { true, false, false }, new[] { a, b, c }.Select(unread));
            Ui.Find<GlyphButton>(view.LayoutPanel, Texts.dv()).PerformClick();
            Assert.Equal(new[] { false, false, false }, new[] { a, b, c }.Select(unread));
            // After all cases are marked, the stored string map holds exactly one key per case.
            Assert.Equal(new[] { a.Chiave, b.Chiave, c.Chiave }.OrderBy(k => k), JsonStorage.LoadStringMap().Keys.OrderBy(k => k));
        }));
    }
}
