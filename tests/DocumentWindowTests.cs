/*
 * Drives DocumentsForm and DocumentViewForm on the UI thread through the Ui helper. The tests
 * cover the linked-file state shown in the grid, queued downloads that end in an error text,
 * downloads queued while another document is opening, and page previews. They also check that
 * saving writes into the case folder and records the path in the nested map under the case key and
 * document id.
 */
using System.Drawing.Imaging;
using System.Text;
using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class DocumentWindowTests
{
    /// <summary>
    /// Keeps processing UI messages for the given time, so timers and continuations can run before
    /// the next assertion.
    /// </summary>
    static void Pump(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        Ui.WaitFor(() => DateTime.Now > until);
    }

    [Fact]
    public void DocumentsListShowsLinkedFilesAndQueuesDownloadsThatEndInTheirError()
    {
        Ui.Run(() =>
        {
            // Message boxes are closed automatically, so error prompts cannot block the test.
            Ui.CloseMessageBoxes();
            var caso = CaseTests.Case("8", "pendente");
            string folder = Temp.Folder(), linked = Path.Combine(folder, "a.pdf");
            File.WriteAllText(linked, "x");
            var map = JsonStorage.LoadNestedMap();
            // Document "1" is linked to an existing file, "2" to a missing one and "3" to none.
            map[caso.Chiave] = new() { ["1"] = linked, ["2"] = Path.Combine(folder, "manca.pdf") };
            JsonStorage.SaveNestedMap(map);
            var docs = new[] { "1", "2", "3" }.Select(id => new Document { Id = id, Tipo = "Memoria", Data = "05/03/2024", NomeFile = id + ".pdf" }).ToList();
            int reopened = 0;
            using var form = new DocumentsForm(new DocumentService(PortalTests.Session()), caso, docs, folder, "", new AgendaSettings(), null,
                () => { reopened++; return Task.CompletedTask; }, (owner, ask) => folder);
            form.Show();
            var grid = form.Controls.OfType<DataGridView>().Single();
            string[] States() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[Texts.Bx()].Value).ToArray();
            // Only document 1 shows the linked state with its file name; a link to a missing file
            // shows nothing.
            Assert.Equal(new[] { Texts.bq() + "a.pdf", "", "" }, States());

            // The download button queues the rows without a file, and row 3 shows the queued state
            // at once.
            Ui.Find<GlyphButton>(form, Texts.bG()).PerformClick();
            Assert.Equal(Texts.bP(), States()[2]);
            // Waits until row 3 leaves both the queued and the in-progress states.
            Ui.WaitFor(() => States()[2] != Texts.bP() && States()[2] != Texts.bp());
            // Pumping lets the remaining download run to its end.
            Pump(600);
            string error = Texts.lm() + "The WebView2 stand-in";
            // Documents 2 and 3 both end with the error text, and document 1 is not downloaded
            // again.
            Assert.All(States().Skip(1), s => Assert.StartsWith(error, s));
            Assert.Equal(4, reopened);
            // The existing link of document 1 is left unchanged.
            Assert.Equal(linked, JsonStorage.LoadNestedMap()[caso.Chiave]["1"]);
        });
    }

    [Fact]
    public void DownloadsQueuedWhileADocumentIsOpeningStartWhenTheOpeningEnds()
    {
        Ui.Run(() =>
        {
            Ui.CloseMessageBoxes();
            var caso = CaseTests.Case("10", "pendente");
            string folder = Temp.Folder(), queued = null;
            var docs = new[] { "1", "2" }.Select(id => new Document { Id = id, Tipo = "Memoria", Data = "05/03/2024", NomeFile = id + ".pdf" }).ToList();
            DocumentsForm form = null;
            // Reads the state cell of the second row.
            string State() => (string)form.Controls.OfType<DataGridView>().Single().Rows[1].Cells[Texts.Bx()].Value;
            // While the first document's case is being reopened for the viewer, the second one is queued.
            Task Reopen()
            {
                // Only the first reopening clicks the button, so later reopenings do not queue
                // again.
                if (queued != null) return Task.CompletedTask;
                Ui.Find<GlyphButton>(form, Texts.bG()).PerformClick();
                // Captures the second row's state while the first document is still opening.
                queued = State();
                return Task.CompletedTask;
            }
            using (form = new DocumentsForm(new DocumentService(PortalTests.Session()), caso, docs, folder, "", new AgendaSettings(), null, Reopen, (owner, ask) => folder))
            {
                form.Show();
                // The preview cell of row 0 is clicked through the grid's protected OnCellClick,
                // since no mouse is involved.
                var preview = form.Controls.OfType<DataGridView>().Single().Columns[Texts.BY()].Index;
                typeof(DataGridView).GetMethod("OnCellClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form.Controls.OfType<DataGridView>().Single(), new object[] { new DataGridViewCellEventArgs(preview, 0) });

                // During the opening, the second document was only queued.
                Assert.Equal(Texts.bP(), queued);
                // Once the opening ends, the queued download runs and fails.
                Ui.WaitFor(() => State() != Texts.bP() && State() != Texts.bp());
                Assert.StartsWith(Texts.lm() + "The WebView2 stand-in", State());
            }
        });
    }

    /// <summary>
    /// A minimal two-page PDF: a 600 by 900 portrait page and a 900 by 600 landscape page.
    /// </summary>
    const string Pdf = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >> endobj\n"
        + "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 600 900] >> endobj\n4 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 900 600] >> endobj\n"
        + "trailer << /Root 1 0 R >>\n%%EOF";

    [Fact]
    public void ViewerShowsPdfPagesOrTheImageOrNoPreviewAndSavesInTheCaseFolder()
    {
        Ui.Run(() =>
        {
            string folder = Temp.Folder(), target = Temp.Folder(), saved = null;
            var caso = CaseTests.Case("9", "pendente");
            var doc = new Document { Id = "d9", Tipo = "Memoria", Data = "05/03/2024" };
            File.WriteAllText(Path.Combine(folder, "atto.pdf"), Pdf, Encoding.ASCII);
            // A 30 by 60 image, so its height is twice its width.
            using (var bitmap = new Bitmap(30, 60)) bitmap.Save(Path.Combine(folder, "foto.png"), ImageFormat.Png);
            File.WriteAllText(Path.Combine(folder, "nota.txt"), "x");

            DocumentViewForm Open(string name, int pages)
            {
                var form = new DocumentViewForm(doc, caso, Path.Combine(folder, name), false, owner => target, null, path => saved = path);
                form.Show();
                // Waits for the expected number of picture boxes; a text file gets none.
                Ui.WaitFor(() => Ui.All(form).OfType<PictureBox>().Count() == pages);
                Pump(200);
                return form;
            }
            // Each picture box stores its height-to-width ratio as a double in Tag.
            double[] Ratios(Form form) => Ui.All(form).OfType<PictureBox>().Select(p => Math.Round((double)p.Tag, 2)).ToArray();

            // 60 / 30 gives the single ratio 2.0.
            using (var form = Open("foto.png", 1)) Assert.Equal(new[] { 2.0 }, Ratios(form));
            // A file without a preview shows a label naming its extension.
            using (var form = Open("nota.txt", 0)) Assert.Contains(Ui.All(form).OfType<Label>(), l => l.Text == Texts.an() + ".txt" + Texts.aO());
            using (var form = Open("atto.pdf", 2))
            {
                // 900 / 600 = 1.5 for the portrait page and 600 / 900 ≈ 0.67 for the landscape
                // one.
                Assert.Equal(new[] { 1.5, 0.67 }, Ratios(form));
                Ui.Find<GlyphButton>(form, "Salva &in…").PerformClick();
                // The folder function returns target, so the file is copied there under its own
                // name and the callback receives that path.
                Assert.Equal(Path.Combine(target, "atto.pdf"), saved);
                Assert.Equal(saved, JsonStorage.LoadNestedMap()[caso.Chiave]["d9"]);
                Assert.Equal(Pdf, File.ReadAllText(saved));
            }
        });
    }
}
