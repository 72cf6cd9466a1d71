/*
 * Shows a case-file attachment in a modal window that previews it as stacked page images and lets
 * the user save, print or open it outside the program. ShowViewerAsync takes the file from the
 * saved-attachments index, then from the in-process PdfCanonici cache, and otherwise downloads it,
 * then builds the form and shows it modally. The constructor picks the preview path: image
 * extensions are decoded directly, while PDFs and containers with an embedded PDF are rendered
 * page by page once the form is shown. Anything else gets a message. Rendered bitmaps collect in
 * _pagine, which printing reuses only when every page was rendered, and they are disposed when the
 * form closes. Saving copies the file into a chosen folder, records it in the same JSON index the
 * viewer reads at start, and switches the header and buttons to the saved state through
 * caricaStato.
 */
using App.Resources;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Agenda
{
    public sealed class DocumentViewForm : Form
    {
        private readonly Document _allegato;
        private readonly CaseFile _fascicolo;
        /// <summary>
        /// Returns the folder to save into, or null to cancel; it is called with the form as owner
        /// when saving and with null when caricaStato builds the header text.
        /// </summary>
        private readonly Func<IWin32Window, string> _destinazione;
        /// <summary>
        /// Receives the new path after a successful save; it may be null, hence the
        /// null-conditional call in SalvaIn.
        /// </summary>
        private readonly Action<string> _salvato;
        private readonly Label _intestazione;
        private readonly GlyphButton _salvaIn;
        private readonly GlyphButton _apriCartella;
        /// <summary>
        /// Current path of the attachment; SalvaIn replaces it with the saved copy's path, so later
        /// print, open and folder actions use the copy.
        /// </summary>
        private string _file;
        /// <summary>
        /// Bitmaps owned by the form: filled by the preview, read by StampaPagine, and disposed in
        /// the FormClosed handler.
        /// </summary>
        private readonly List<Image> _pagine = new();
        /// <summary>
        /// Set only once the image or every PDF page has been rendered; Stampa prints from _pagine
        /// only when it is true.
        /// </summary>
        private bool _renderizzazioneCompleta;
        /// <summary>
        /// Target for the shell print fallback: the file itself when it is a PDF, an extracted
        /// temporary PDF, or null.
        /// </summary>
        private string _filePdfDaStampare;
        /// <summary>
        /// A longer PDF previews only this many pages plus a note, and then prints through the
        /// shell instead of from bitmaps.
        /// </summary>
        private const int MaxPaginePdf = 40;
        private const int ImmagineWidth = 1240;
        /// <summary>
        /// Process-wide map from "caseKey|attachmentId" to a downloaded path, shared by every
        /// viewer so reopening an attachment skips the download while the file still exists.
        /// </summary>
        private static readonly Dictionary<string, string> PdfCanonici = new(StringComparer.Ordinal);

        public DocumentViewForm(
            Document allegato,
            CaseFile fascicolo,
            string file,
            bool giaInPratica,
            Func<IWin32Window, string> destinazione,
            CoreWebView2Environment ambiente,
            Action<string> salvato)
        {
            _allegato = allegato;
            _fascicolo = fascicolo;
            _file = file;
            _destinazione = destinazione;
            _salvato = salvato;
            Text = "Allegato - " + allegato.Tipo + " - " + allegato.Data;
            _intestazione = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Font = Theme.CreateFont(9.5f),
                ForeColor = Theme.TextPrimary
            };
            _salvaIn = new GlyphButton("Salva &in…", PttStile.Glifo.Scarica) { IsPrimary = true };
            _apriCartella = new GlyphButton("Apri &cartella", PttStile.Glifo.Cartella);
            Theme.ApplyFormStyle(this);
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1060, 900);

            Panel testatura = new()
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Color.White,
                Padding = new Padding(16, 10, 16, 6)
            };
            Label titolo = new()
            {
                Dock = DockStyle.Top,
                Height = 28,
                Font = Theme.CreateFallbackFont(12),
                ForeColor = Theme.PrimaryDark,
                Text = allegato.Tipo + " · " + allegato.Data +
                    (allegato.Parte != Resources2.Texts.E() ? " · " + allegato.Parte : Resources2.Texts.E())
            };
            // Docking runs in reverse add order, so titolo takes the top strip and the header
            // label fills the space below it.
            testatura.Controls.Add(_intestazione);
            testatura.Controls.Add(titolo);

            FlowLayoutPanel barra = new()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = Theme.Background,
                Padding = new Padding(12, 8, 12, 8)
            };
            _salvaIn.Click += (mittente, dati) => SalvaIn();
            GlyphButton apri = new("&Apri esterno", PttStile.Glifo.Documento);
            apri.Click += (mittente, dati) => ApriEsterno();
            // explorer.exe with /select opens the containing folder with the file highlighted;
            // _file is read at click time, so after a save it points at the copy.
            _apriCartella.Click += (mittente, dati) =>
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _file + "\"") { UseShellExecute = true });
            GlyphButton stampa = new("&Stampa", PttStile.Glifo.Stampa);
            stampa.Click += (mittente, dati) => Stampa();
            // Its DialogResult closes the modal dialog, and as CancelButton the Escape key does
            // the same.
            GlyphButton chiudi = new("C&hiudi", PttStile.Glifo.Nessuno) { DialogResult = DialogResult.Cancel };
            barra.Controls.AddRange([_salvaIn, stampa, apri, _apriCartella, chiudi]);
            CancelButton = chiudi;

            Panel contenuto = new()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(206, 212, 220),
                Padding = new Padding(8)
            };

            // The file is read here at once, so a missing or unreadable file throws from the
            // constructor and the exception reaches the caller of ShowViewerAsync.
            string filePdf = PdfPerStampa(file);
            // Fills the shared extension list with defaults only while it is still null; matching
            // below uses the lowercased extension.
            string[] estensioniImmagine = Strings.ImageExtensions ??= new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
            bool renderizzaImmagine = estensioniImmagine.Contains(Path.GetExtension(file).ToLowerInvariant());
            _filePdfDaStampare = filePdf;
            if (filePdf != null || renderizzaImmagine)
            {
                FlowLayoutPanel documento = new()
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    BackColor = contenuto.BackColor,
                    Padding = new Padding(8)
                };
                contenuto.Controls.Add(documento);
                documento.Resize += (mittente, dati) => aggiornaLarghezzaPagine();
                // Rendering starts only once the form is visible, so the window appears before any
                // page is ready.
                Shown += async delegate { await caricaDocumento(); };
                FormClosed += (mittente, dati) =>
                {
                    foreach (Image immagine in _pagine)
                        immagine.Dispose();
                    _pagine.Clear();
                };

                void aggiornaLarghezzaPagine()
                {
                    // Fits pages to the panel minus its padding and 24 pixels more, never under
                    // 200; a 1000-pixel client width gives 1000 - 16 - 24 = 960.
                    int larghezza = Math.Max(200, documento.ClientSize.Width - documento.Padding.Horizontal - 24);
                    foreach (PictureBox pagina in documento.Controls.OfType<PictureBox>())
                        if (pagina.Tag is double proporzione)
                        {
                            pagina.Width = larghezza;
                            // Tag holds height divided by width, so a page of ratio 1.414 at width
                            // 960 gets height 1357.
                            pagina.Height = (int)(larghezza * proporzione);
                        }
                }

                void aggiungiImmagine(Image immagine)
                {
                    // A page rendered after the close is disposed here, as the close handler ran.
                    if (IsDisposed) { immagine.Dispose(); return; }
                    _pagine.Add(immagine);
                    documento.Controls.Add(new PictureBox
                    {
                        Image = immagine,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Color.White,
                        Margin = new Padding(0, 0, 0, 14),
                        Tag = (double)immagine.Height / immagine.Width
                    });
                    // Resizing every box on each add gives the new one the current width.
                    aggiornaLarghezzaPagine();
                }

                async Task caricaDocumento()
                {
                    try
                    {
                        if (renderizzaImmagine)
                        {
                            // CaricaImmagine returns synchronously, so an image preview completes
                            // without any await.
                            aggiungiImmagine(CaricaImmagine(file));
                            _renderizzazioneCompleta = true;
                            return;
                        }
                        // filePdf is non-null here: the outer branch needs a PDF or an image, and
                        // the image case has already returned.
                        StorageFile storagePdf = await StorageFile.GetFileFromPathAsync(filePdf);
                        Windows.Data.Pdf.PdfDocument pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storagePdf);
                        int pagine = (int)pdf.PageCount;
                        if (pagine == 0)
                        {
                            Etichetta(contenuto, "Il PDF non contiene pagine renderizzabili.");
                            return;
                        }
                        // Checking IsDisposed stops rendering between pages once the window
                        // closes; a page that was already being awaited is disposed by
                        // aggiungiImmagine.
                        for (int i = 0; i < Math.Min(pagine, MaxPaginePdf) && !IsDisposed; i++)
                            aggiungiImmagine(await RenderPageAsync(pdf, (uint)i));
                        // Example: a 55-page PDF renders pages 1 to 40, leaves the flag false and
                        // adds the note citing 40 and 55.
                        _renderizzazioneCompleta = pagine <= MaxPaginePdf;
                        if (!_renderizzazioneCompleta && !IsDisposed)
                            documento.Controls.Add(new Label
                            {
                                AutoSize = true,
                                Font = Theme.CreateFont(10),
                                Margin = new Padding(0, 4, 0, 14),
                                Text = "Anteprima delle prime " + MaxPaginePdf + " pagine su " + pagine + "."
                            });
                    }
                    catch (Exception ex)
                    {
                        // Failures after the window has closed are dropped without a report.
                        if (IsDisposed) return;
                        ErrorReporter.ReportException("Anteprima allegato", ex, false);
                        // Etichetta hides the page panel, so any pages already shown are replaced
                        // by the message.
                        Etichetta(contenuto, "L'anteprima non è disponibile per questo documento.");
                    }
                }
            }
            else
            {
                // The file is neither an image nor a PDF source, so only a message built around
                // its extension is shown.
                Etichetta(contenuto, Resources2.Texts.an() + Path.GetExtension(file) + Resources2.Texts.aO());
            }

            // The fill panel is added first and the two top-docked panels after it, so the header
            // sits on top, the button bar below it, and the preview fills the rest.
            Controls.Add(contenuto);
            Controls.Add(barra);
            Controls.Add(testatura);
            // A second Shown handler moves focus to the close button.
            Shown += (mittente, dati) => ActiveControl = chiudi;
            // Sets the header and buttons before display; giaInPratica is true only when the file
            // came from the saved index.
            caricaStato(giaInPratica);
        }

        /// <summary>Visualizza un allegato dopo averlo eventualmente scaricato dalla pratica.</summary>
        public static async Task ShowViewerAsync(IWin32Window owner, DocumentService servizio, CaseFile fascicolo, Document allegato, Func<IWin32Window, string> destinazione, AgendaSettings impostazioni, Func<Task> riapriFascicolo, Action<string> salvato)
        {
            // Index of saved attachments, mapping case key to attachment Id to file path, as
            // written by SalvaIn.
            Dictionary<string, Dictionary<string, string>> scaricate = JsonStorage.LoadNestedMap();
            bool giaInPratica = false;
            string file;
            // A saved copy is used only if the file still exists; a deleted copy falls through to
            // the cache or to a fresh download.
            if (scaricate.TryGetValue(fascicolo.Chiave, out Dictionary<string, string> perFascicolo) &&
                perFascicolo.TryGetValue(allegato.Id, out string giaScaricato) && File.Exists(giaScaricato))
            {
                file = giaScaricato;
                giaInPratica = true;
            }
            else if (PdfCanonici.TryGetValue(fascicolo.Chiave + "|" + allegato.Id, out string pdfUnico) && File.Exists(pdfUnico))
                file = pdfUnico;
            else
            {
                // Each download gets its own GUID folder under the temp path, so repeated
                // downloads never collide on a file name.
                string cartella = Path.Combine(Path.GetTempPath(), Resources2.Texts.aq(), Guid.NewGuid().ToString("N"));
                // A false result triggers riapriFascicolo before the download is attempted.
                if (!await servizio.CheckCaseAccessAsync(fascicolo.Numero, fascicolo.Anno))
                    await riapriFascicolo();
                ConvertedDocument scaricato;
                try
                {
                    // A first failure reopens the case file and retries once; a second failure
                    // propagates to the caller and nothing is cached.
                    scaricato = await servizio.DownloadAsync(allegato, cartella, impostazioni.ModoNome);
                }
                catch
                {
                    await riapriFascicolo();
                    scaricato = await servizio.DownloadAsync(allegato, cartella, impostazioni.ModoNome);
                }
                file = scaricato.Percorso;
                // The path is cached only after a successful download.
                PdfCanonici[fascicolo.Chiave + "|" + allegato.Id] = file;
            }

            owner = ResolveOwner(owner);
            // The using disposes the form once the modal ShowDialog returns.
            using (DocumentViewForm finestra = new(allegato, fascicolo, file, giaInPratica, destinazione, servizio.Browser.Ambiente, salvato))
            {
                // With no live owner available, the dialog is shown without one.
                if (owner == null)
                    finestra.ShowDialog();
                else
                    finestra.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Keeps the given owner only when it is a control that is neither disposed nor disposing;
        /// otherwise it falls back to the first live MainForm among the open forms, or null when
        /// there is none. A non-Control IWin32Window always takes the fallback.
        /// </summary>
        internal static IWin32Window ResolveOwner(IWin32Window proprietario)
        {
            if (proprietario is Control controllo && !controllo.IsDisposed && !controllo.Disposing)
                return proprietario;
            return System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(esistente => esistente is MainForm && !esistente.IsDisposed);
        }

        /// <summary>
        /// Renders one page at ImmagineWidth pixels wide into an in-memory stream, decodes that
        /// stream, and returns an independent Bitmap copy.
        /// </summary>
        internal static async Task<Image> RenderPageAsync(Windows.Data.Pdf.PdfDocument pdf, uint indice)
        {
            using Windows.Data.Pdf.PdfPage pagina = pdf.GetPage(indice);
            using InMemoryRandomAccessStream flusso = new();
            await pagina.RenderToStreamAsync(flusso, new PdfPageRenderOptions { DestinationWidth = ImmagineWidth });
            using Stream stream = flusso.AsStream();
            stream.Position = 0;
            using Image immagine = Image.FromStream(stream);
            // The new Bitmap detaches the result from the stream, which GDI+ otherwise needs open
            // for the image's lifetime, so the page, the stream and the decoded image can all be
            // disposed on return.
            return new Bitmap(immagine);
        }

        private void Stampa()
        {
            try
            {
                // Bitmap printing needs every page, so a truncated or failed preview falls back to
                // handing a file to the shell.
                if (_pagine.Count > 0 && _renderizzazioneCompleta)
                {
                    StampaPagine();
                    return;
                }
                // Prefers the printable PDF, then content extracted from a signed container, then
                // the raw file.
                string target = _filePdfDaStampare ?? EstraiContenutoFirmato(_file) ?? _file;
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, Verb = Resources2.Texts.af() });
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException("Stampa allegato", ex, false);
                MessageBox.Show(this, Resources2.Texts.ag() + ex.Message, Text);
            }
        }

        private void SalvaIn()
        {
            try
            {
                // A null folder means the user cancelled, and nothing changes.
                string cartella = _destinazione(this);
                if (cartella == null)
                    return;
                ConvertedDocument salvato = DocumentService.SalvaFile(File.ReadAllBytes(_file), Path.GetFileName(_file), cartella);
                Dictionary<string, Dictionary<string, string>> indice = JsonStorage.LoadNestedMap();
                if (!indice.TryGetValue(_fascicolo.Chiave, out Dictionary<string, string> perFascicolo))
                    indice[_fascicolo.Chiave] = perFascicolo = new Dictionary<string, string>();
                // This overwrites any earlier path stored for the same attachment.
                perFascicolo[_allegato.Id] = salvato.Percorso;
                JsonStorage.SaveNestedMap(indice);
                // Later actions then work on the saved copy instead of the temporary download.
                _file = salvato.Percorso;
                caricaStato(true);
                _salvato?.Invoke(salvato.Percorso);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException("Salva allegato", ex, false);
                MessageBox.Show(this, "Operazione non riuscita:\r\n" + ex.Message, Text);
            }
        }

        /// <summary>
        /// Switches the header text and buttons between the saved and unsaved states. In the
        /// unsaved state it calls _destinazione with no owner and picks one of two header texts
        /// depending on whether that call returns null.
        /// </summary>
        private void caricaStato(bool salvato)
        {
            _salvaIn.Text = salvato ? "Allegato nella cartella AI" : "Salva &in…";
            _salvaIn.Enabled = !salvato;
            _apriCartella.Visible = salvato;
            string destinazione = salvato ? null : _destinazione(null);
            _intestazione.Text = salvato
                ? Resources2.Texts.aT() + Path.GetFileName(_file) + Resources2.Texts.au() + Path.GetDirectoryName(_file)
                : destinazione != null
                    ? Resources2.Texts.aT() + Path.GetFileName(_file) + Resources2.Texts.aU() + destinazione
                    : Resources2.Texts.aT() + Path.GetFileName(_file) + Resources2.Texts.at();
        }

        /// <summary>
        /// The whole file is read into memory first, so no file handle stays open; the Bitmap copy
        /// then lets both the stream and the decoded image be disposed.
        /// </summary>
        private static Image CaricaImmagine(string percorso)
        {
            using MemoryStream file = new(File.ReadAllBytes(percorso));
            using Image immagine = Image.FromStream(file);
            return new Bitmap(immagine);
        }

        /// <summary>
        /// Writes the inner content of a container that passes the suffix check to a temporary file
        /// and returns its path. It returns null when the name doesn't match, nothing was
        /// extracted, or any step throws, and callers then use the original file.
        /// </summary>
        private static string EstraiContenutoFirmato(string percorso)
        {
            if (!percorso.EndsWith(Resources2.Texts.ao(), StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                byte[] bytes = File.ReadAllBytes(percorso);
                // Tries the signed content first, then the payload; an empty result, or the very
                // array that was passed in, counts as no extraction.
                byte[] contenuto = PdfTextExtractor.ExtractSignedContent(bytes) ?? PdfTextExtractor.ExtractPayload(bytes);
                if (contenuto.Length == 0 || contenuto == bytes)
                    return null;
                string nome = Path.GetFileNameWithoutExtension(percorso);
                // Strips the suffix repeatedly, so a doubly wrapped name loses both layers.
                while (nome.EndsWith(Resources2.Texts.ao(), StringComparison.OrdinalIgnoreCase))
                    nome = Path.GetFileNameWithoutExtension(nome);
                if (Path.GetExtension(nome) == Resources2.Texts.E())
                    nome += System.Text.Encoding.ASCII.GetString(contenuto, 0, Math.Min(5, contenuto.Length)) == "%PDF-" ? ".pdf" : ".zip";
                // A fresh GUID folder lets the extracted file keep its own name without clashing
                // with earlier extractions.
                string cartella = Path.Combine(Path.GetTempPath(), Resources2.Texts.aq(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(cartella);
                string percorsoEstratto = Path.Combine(cartella, nome);
                File.WriteAllBytes(percorsoEstratto, contenuto);
                return percorsoEstratto;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prints _pagine through a print dialog, one bitmap per sheet. pagina and ultima are
        /// captured by the event handlers and reset in BeginPrint, so each print run starts from
        /// the range the user chose.
        /// </summary>
        private void StampaPagine()
        {
            using PrintDocument documento = new() { DocumentName = Path.GetFileName(_file) };
            documento.DefaultPageSettings.Margins = new Margins(25, 25, 25, 25);
            documento.PrinterSettings.MinimumPage = 1;
            // The dialog's selectable range is bounded by the number of rendered pages.
            documento.PrinterSettings.MaximumPage = _pagine.Count;
            documento.PrinterSettings.FromPage = 1;
            documento.PrinterSettings.ToPage = _pagine.Count;
            int pagina = 0, ultima = _pagine.Count;
            documento.BeginPrint += (mittente, dati) =>
            {
                bool tutto = documento.PrinterSettings.PrintRange != PrintRange.SomePages;
                // Example: with 12 pages and a chosen range of 3 to 5, pagina becomes 2 and ultima
                // 5, so indices 2, 3 and 4 print as three sheets.
                pagina = tutto ? 0 : Math.Clamp(documento.PrinterSettings.FromPage, 1, _pagine.Count) - 1;
                ultima = tutto ? _pagine.Count : Math.Clamp(documento.PrinterSettings.ToPage, pagina + 1, _pagine.Count);
            };
            documento.QueryPageSettings += (mittente, dati) =>
            {
                // Orientation is set per page before it prints: a page wider than tall prints in
                // landscape.
                if (pagina < _pagine.Count)
                    dati.PageSettings.Landscape = _pagine[pagina].Width > _pagine[pagina].Height;
            };
            documento.PrintPage += (mittente, dati) =>
            {
                Image immagine = _pagine[pagina];
                Rectangle dove = dati.MarginBounds;
                // Fits the page inside the margins while keeping its aspect ratio; a 1240x1754
                // page in 800x1050 bounds takes min(0.645, 0.599), comes out about 742x1050, and
                // is centred with roughly 29 units on each side.
                double scala = Math.Min((double)dove.Width / immagine.Width, (double)dove.Height / immagine.Height);
                int larghezza = (int)(immagine.Width * scala), altezza = (int)(immagine.Height * scala);
                dati.Graphics.DrawImage(immagine, dove.Left + (dove.Width - larghezza) / 2, dove.Top + (dove.Height - altezza) / 2, larghezza, altezza);
                // Advances to the next page and stops after index ultima - 1.
                dati.HasMorePages = ++pagina < ultima;
            };
            System.Windows.Forms.PrintDialog finestra = new() { Document = documento, UseEXDialog = true, AllowSomePages = true };
            using (finestra)
                if (finestra.ShowDialog(this) == DialogResult.OK)
                    documento.Print();
        }

        private void ApriEsterno()
        {
            try
            {
                // Opens the extracted inner content when there is one, otherwise the file itself,
                // with its default handler.
                Process.Start(new ProcessStartInfo(EstraiContenutoFirmato(_file) ?? _file) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Non riesco a visualizzare il documento:\r\n" + ex.Message, Text);
            }
        }

        /// <summary>
        /// Returns a PDF path to preview and print: a .pdf path is returned unchanged; otherwise a
        /// new temp file holds an embedded payload that starts with %PDF-, and null is returned
        /// when there is none.
        /// </summary>
        private static string PdfPerStampa(string percorso)
        {
            byte[] contenitore = File.ReadAllBytes(percorso);
            if (Path.GetExtension(percorso).ToLowerInvariant() == ".pdf")
                return percorso;
            byte[] interno = PdfTextExtractor.ExtractPayload(contenitore);
            // A payload shorter than five bytes can't hold the header and yields null.
            if (interno.Length < 5 || System.Text.Encoding.ASCII.GetString(interno, 0, 5) != "%PDF-")
                return null;
            string estratto = Path.Combine(Path.GetTempPath(), "PttConsultazione-PDF-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(estratto, interno);
            return estratto;
        }

        /// <summary>
        /// Replaces a panel's visible content with a message by hiding every existing child and
        /// adding a label on top; the hidden controls stay in the panel.
        /// </summary>
        private static void Etichetta(Control contenitore, string testo)
        {
            foreach (Control controllo in contenitore.Controls)
                controllo.Visible = false;
            Label messaggio = new()
            {
                Text = testo,
                AutoSize = true,
                Font = Theme.CreateFont(10.5f),
                Margin = new Padding(10),
                Location = new Point(16, 16)
            };
            contenitore.Controls.Add(messaggio);
            messaggio.BringToFront();
        }
    }
}
