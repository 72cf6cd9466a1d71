/*
 * Turns a list of styled text rows into either a zip archive of XML entries or a self-contained
 * PDF 1.4 file, and also holds a small record of a party's contact data. Both writers find the
 * rows after the last "pageBreak" row and keep that final block together. The zip writer marks
 * each paragraph of that block except the last one. The PDF writer moves the whole block to a new
 * page when its measured height would pass the bottom margin. PDF text is wrapped by WrapText,
 * printed through a cursor y that moves down the page, encoded as WinAnsi and written as numbered
 * objects with an exact xref table.
 */
namespace App2;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Resources;

// PDF minimale generato programmaticamente: niente librerie native, niente dipendenze.
// Pagine A4 in Helvetica con metriche ricavate al primo uso, così una riga non sfora
// mai il margine destro per un errore di stima della larghezza.
public static partial class DocumentWriter
    {
        // A4 in punti tipografici (1 pt = 1/72 di pollice).
        private const float LarghezzaPagina = 595.28f;
        private const float AltezzaPagina = 841.89f;
        private const float Margine = 70.87f;             // 25 mm su tutti e quattro i lati
        private const float CorpoBase = 12f;              // corpo del testo
        private const float AltezzaRiga = 18f;            // interlinea del corpo
        private const float GapParagrafo = 6f;            // spazio vuoto fra un paragrafo e il successivo
        private const float RientroNumeri = 28.35f;       // rientro delle righe con punto elenco (1 cm)

        // Documento di videoscrittura in un archivio zip.
        public static void WriteZipArchive(string percorso, IReadOnlyList<HearingNotice.TextRow> righe, string titoloDoc)
            {
            // File.Create replaces any existing file; the archive and the stream are both disposed
            // at method end, after every entry is written, which is when ZipArchive writes its
            // central directory.
            using var fs = File.Create(percorso);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
            // Five fixed entries take their names and contents from Labels; only the fourth one
            // embeds data, the document title with its XML special characters escaped.
            AggiungiTesto(Labels.nw(), Labels.nX());
            AggiungiTesto(Labels.nx(), Labels.nY());
            AggiungiTesto(Labels.ny(), Labels.nZ());
            AggiungiTesto(Labels.nz(), string.Concat(Labels.OA(), SecurityElement.Escape(titoloDoc), Labels.Oa()));
            AggiungiTesto(Labels.OB(), Labels.Ob());

            var sb = new StringBuilder(Labels.OC());
            // Index just after the last "pageBreak" row, or 0 when there is none (-1 + 1).
            // Example: 10 rows with the break at index 6 gives 7, so the final block is rows 7 to
            // 9.
            int inizioBloccoFinale = righe.Select((r, i) => (r, i)).LastOrDefault(x => x.r.Stile == "pageBreak", (null, -1)).i + 1;
            for (int i = 0; i < righe.Count; i++)
            {
                var riga = righe[i];
                // Rows 7 and 8 in that example get the keep-together marker, and row 9 does not;
                // with no break the value is 0 and no row is marked.
                string tieniInsieme = inizioBloccoFinale > 0 && i >= inizioBloccoFinale && i < righe.Count - 1 ? Labels.Oc() : "";
                // "title" and "inlineC" share one alignment value and only "title" is bold;
                // "etich" also gets an extra property; every other style, "pageBreak" included,
                // falls to the default.
                var (allineamento, grassetto, extra) = riga.Stile switch
                {
                    "title" => (Labels.OF(), true, ""),
                    "inlineC" => (Labels.OF(), false, ""),
                    "inlineR" => (Labels.Of(), false, ""),
                    "etich" => (Labels.OG(), false, Labels.Og()),
                    _ => (Labels.OG(), false, "")
                };
                string testo = riga.Stile == "etich" ? string.Concat(Labels.OH(), riga.Testo) : riga.Testo;
                sb.Append(Labels.Oh()).Append(tieniInsieme).Append(riga.Stile == "etich" ? Labels.OI() : "").Append(extra)
                  .Append($"{Labels.Oi()}{allineamento}{Labels.OJ()}");
                // An empty row still produces a paragraph, just without a run, so it keeps its
                // vertical space.
                if (testo != "")
                {
                    // StringSplitOptions.None keeps empty pieces, so "a\tb" gives two text runs
                    // with one separator, and a leading tab gives an empty first run before the
                    // separator.
                    string[] pezzi = testo.Split('\t', StringSplitOptions.None);
                    sb.Append(Labels.Oj()).Append(grassetto ? Labels.OK() : "");
                    for (int k = 0; k < pezzi.Length; k++)
                    {
                        if (k > 0) sb.Append(Labels.Ok());
                        sb.Append(Labels.OL()).Append(SecurityElement.Escape(pezzi[k])).Append(Labels.Ol());
                    }
                    sb.Append(Labels.OM());
                }
                sb.Append(Labels.Om());
            }
            sb.Append(Labels.ON());
            AggiungiTesto(Labels.On(), sb.ToString());

            // Each writer is disposed before the next CreateEntry call; in Create mode ZipArchive
            // allows only one open entry at a time. Entries are UTF-8 without a byte order mark.
            void AggiungiTesto(string nome, string contenuto)
                {
                using var writer = new StreamWriter(zip.CreateEntry(nome, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                writer.Write(contenuto);
                }
            }

        /// <summary>
        /// Built on first access and then reused; index 0 holds the regular widths and index 1 the
        /// bold ones, each with 256 slots indexed by WinAnsi byte.
        /// </summary>
        private static readonly Lazy<float[][]> Metriche = new(CalcolaMetriche);
        /// <summary>
        /// Maps the typographic characters that WinAnsi places in bytes 128 to 159 to their codes;
        /// it is used in both directions, to encode text and to find the character to measure.
        /// </summary>
        private static readonly Dictionary<char, byte> MappaCaratteri = new()
            {
            ['€'] = 128, ['‚'] = 130, ['„'] = 132, ['…'] = 133,
            ['‘'] = 145, ['’'] = 146, ['“'] = 147, ['”'] = 148, ['•'] = 149, ['–'] = 150, ['—'] = 151, ['™'] = 153
            };

        private static float[][] CalcolaMetriche()
            {
            var metriche = new float[2][];
            metriche[0] = CalcolaMetricheStile(FontStyle.Regular);
            metriche[1] = CalcolaMetricheStile(FontStyle.Bold);
            return metriche;
            }

        /// <summary>
        /// Widths are measured at 1000 pt, so each value is a width in thousandths of the font
        /// size. Slots 0 to 31 stay 0, and bytes in 128 to 159 with no mapped character get a fixed
        /// 500.
        /// </summary>
        private static float[] CalcolaMetricheStile(FontStyle stile)
            {
            var metriche = new float[256];
            using var bmp = new Bitmap(1, 1);
            using var g = Graphics.FromImage(bmp);
            g.PageUnit = GraphicsUnit.Point;
            using var font = new Font("Helvetica", 1000f, stile, GraphicsUnit.Point);
            using var formato = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Misura anche gli spazi, che la giustificazione allarga.
            formato.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            for (int b = 32; b < 256; b++)
            {
                char carattereUnicode = CaratteriUnicode((byte)b);
                metriche[b] = carattereUnicode == '\0' ? 500f : g.MeasureString(carattereUnicode.ToString(), font, PointF.Empty, formato).Width;
            }
            return metriche;
            }

        /// <summary>
        /// Bytes below 128 or from 160 up match their Latin-1 character. For 128 to 159 it searches
        /// the map in reverse; an unmapped byte such as 129 returns the default key '\0'.
        /// </summary>
        private static char CaratteriUnicode(byte codice)
            {
            if (codice < 128 || codice >= 160) return (char)codice;
            return MappaCaratteri.FirstOrDefault(voce => voce.Value == codice).Key;
            }

        // Codifica WinAnsi di un carattere; '?' se non rappresentabile.
        private static byte CodificaWinAnsi(char c)
            {
            // 'é' (233) and 'A' (65) are cast straight to a byte. '€' (U+20AC) is found in the map
            // and gives 128. A C1 control such as U+0085 is not a key, so it becomes '?'.
            if (c >= 128 && (c < 160 || c > 255))
                return MappaCaratteri.TryGetValue(c, out byte b) ? b : (byte)'?';
            return (byte)c;
            }

        // Stringa letterale PDF fra parentesi, con i caratteri speciali protetti.
        private static string PdfTesto(string testo)
            {
            var sb = new StringBuilder("(");
            foreach (char c in testo)
                {
                byte b = CodificaWinAnsi(c);
                // Parentheses and backslashes get a backslash, and bytes from 128 up become
                // three-digit octal escapes: 'é' gives \351 and '€' gives \200. The output is
                // therefore pure ASCII.
                if (b == '(' || b == ')' || b == '\\') sb.Append('\\').Append((char)b);
                else if (b >= 128) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else sb.Append((char)b);
                }
            return sb.Append(')').ToString();
            }

        // Numero PDF con al più due decimali.
        private static string PdfNumero(float valore) => valore.ToString("0.##", CultureInfo.InvariantCulture);

        public static void WritePdfDocument(string percorsoPdf, IReadOnlyList<HearingNotice.TextRow> righe, string titoloDoc)
            {
            // One content stream per page; pagine[^1] is always the page being filled.
            var pagine = new List<StringBuilder> { new() };
            // y starts at 841.89 - 70.87 = 771.02 and moves down by one line height before each
            // printed line.
            float y = AltezzaPagina - Margine;
            float larghezzaTesto = LarghezzaPagina - 2 * Margine;
            int inizioBloccoFinale = righe.Select((r, i) => (r, i)).LastOrDefault(x => x.r.Stile == "pageBreak", (null, -1)).i + 1;
            // Height of the final block, measured in regular weight at full text width; it is 0
            // when there is no page break.
            float residuo = righe.Skip(inizioBloccoFinale).Sum(MeasureRowHeight);
            for (int i = 0; i < righe.Count; i++)
                {
                var r = righe[i];
                // Il blocco finale dopo l'ultima interruzione resta su una sola pagina.
                if (i == inizioBloccoFinale && inizioBloccoFinale > 0 && y - residuo < Margine)
                    {
                    // This check runs only at the first row of the final block, so the block is
                    // moved to a fresh page at most once.
                    pagine.Add(new StringBuilder());
                    y = AltezzaPagina - Margine;
                    }
                bool grassetto = r.Stile == "title";
                // "pageBreak" and empty rows only advance y by one line height, with no paragraph
                // gap, and they do not open a page themselves.
                if (r.Stile == "pageBreak" || r.Testo == "")
                    {
                    y -= AltezzaRiga;
                    continue;
                    }
                // "etich" rows are indented by 1 cm and wrapped to a width that is narrower by the
                // same amount.
                float x = Margine + (r.Stile == "etich" ? RientroNumeri : 0f);
                float larghezzaRiga = larghezzaTesto - (r.Stile == "etich" ? RientroNumeri : 0f);
                var pezzi = WrapText(r.Testo, grassetto, larghezzaRiga);
                for (int k = 0; k < pezzi.Count; k++)
                    {
                    string pezzo = pezzi[k];
                    float largh = LarghezzaStringa(pezzo, grassetto);
                    bool ultimo = k == pezzi.Count - 1;
                    switch (r.Stile)
                        {
                        // Centering example: larghezzaTesto is 453.54, so a 100 pt line starts at
                        // 70.87 + 176.77 = 247.64.
                        case "title": case "inlineC": Stampa(pezzo, grassetto, Margine + (larghezzaTesto - largh) / 2f, 0f); break;
                        case "inlineR": Stampa(pezzo, grassetto, Margine + larghezzaTesto - largh, 0f); break;
                        default:
                            int spazi = pezzo.Count(c => c == ' ');
                            // Justification spreads the leftover width over the spaces through Tw.
                            // The last line of a paragraph is not stretched. Example: larghezzaRiga = 425.19,
                            // largh = 400, 5 spaces gives about 5.04 pt per space.
                            float extra = !ultimo && spazi > 0 ? (larghezzaRiga - largh) / spazi : 0f;
                            Stampa(pezzo, grassetto, x, extra);
                            // The label follows the line, so it lands on the page Stampa chose, on
                            // the line's baseline.
                            if (r.Stile == "etich" && k == 0)
                                pagine[^1].Append($"BT /F2 {PdfNumero(CorpoBase)} Tf {PdfNumero(78.87f)} {PdfNumero(y + 6f)} Td {PdfTesto(Labels.q())} Tj ET\n");
                            break;
                        }
                    }
                // The gap is added after each row that printed text.
                y -= GapParagrafo;
                }
            // Fixed object numbers: 1 is the catalog, 2 is the page tree (filled in later), 3 and
            // 4 are the regular and bold Helvetica fonts used as F1 and F2, and 5 is the Info
            // dictionary that the trailer points to.
            var oggetto = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>" };
            oggetto.Add($"{Labels.Ot()}{PdfTesto(titoloDoc)}{Labels.OU()}{DateTime.Now.ToString(Labels.Ou())}{Labels.OV()}");
            var figli = new List<string>();
            foreach (var pagina in pagine)
                {
                // The Latin-1 round trip turns any character outside Latin-1 into '?', so the
                // length counted below matches the bytes ScriviBytes later writes.
                string contenuto = Encoding.Latin1.GetString(Encoding.Latin1.GetBytes(pagina.ToString()));
                // Pages come in pairs after object 5: the first page is object 6 with its content
                // in 7, the second is 8 with 9.
                int numeroPagina = oggetto.Count + 1;
                figli.Add($"{numeroPagina} 0 R");
                oggetto.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PdfNumero(LarghezzaPagina)} {PdfNumero(AltezzaPagina)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {numeroPagina + 1} 0 R >>");
                oggetto.Add($"{Labels.Ox()}{Encoding.Latin1.GetByteCount(contenuto)}{Labels.OY()}{contenuto}{Labels.NC()}");
                }
            // Slot 2 can only be filled once every page number is known.
            oggetto[1] = $"<< /Type /Pages /Kids [{string.Join(" ", figli)}] /Count {figli.Count} >>";
            using var flusso = new MemoryStream();
            ScriviBytes("%PDF-1.4\r\n");
            var offset = new List<long>();
            for (int i = 0; i < oggetto.Count; i++)
                {
                // Each offset is taken before its object is written, so it points at the "n 0 obj"
                // line.
                offset.Add(flusso.Position);
                ScriviBytes($"{i + 1} 0 obj\n{oggetto[i]}\nendobj\n");
                }
            // Tabella xref con gli offset esatti di ogni oggetto.
            long inizioXref = flusso.Position;
            // Each xref line is exactly 20 bytes ("nnnnnnnnnn ggggg n" plus space and newline),
            // and entry 0 is the required free head of the list.
            ScriviBytes($"xref\n0 {oggetto.Count + 1}\n0000000000 65535 f \n");
            foreach (long o in offset)
                ScriviBytes($"{o:D10} 00000 n \n");
            // startxref holds the byte position of the "xref" keyword, and /Size counts entry 0 as
            // well.
            ScriviBytes($"trailer\n<< /Size {oggetto.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{inizioXref}\n%%EOF\n");
            File.WriteAllBytes(percorsoPdf, flusso.ToArray());

            // Example: a row that wraps to 3 lines measures 3 × 18 + 6 = 60 pt.
            float MeasureRowHeight(HearingNotice.TextRow riga) => WrapText(riga.Testo, false, larghezzaTesto).Count * AltezzaRiga + GapParagrafo;

            // Opens a new page when the current baseline would fall below the bottom margin, then
            // steps y down one line and draws 6 pt above it. Because it can change pagine and y,
            // anything drawn after it follows it onto the new page.
            void Stampa(string testo, bool neretto, float posX, float spaziatura)
                {
                if (y - CorpoBase < Margine)
                    {
                    pagine.Add(new StringBuilder());
                    y = AltezzaPagina - Margine;
                    }
                y -= AltezzaRiga;
                pagine[^1].Append($"BT /{(neretto ? "F2" : "F1")} {PdfNumero(CorpoBase)} Tf {PdfNumero(spaziatura)} Tw {PdfNumero(posX)} {PdfNumero(y + 6f)} Td {PdfTesto(testo)} Tj ET\n");
                }

            void ScriviBytes(string testo)
                {
                // Latin-1 writes one byte per character, so stream positions are exact byte
                // offsets for the xref table.
                byte[] bytes = Encoding.Latin1.GetBytes(testo);
                flusso.Write(bytes, 0, bytes.Length);
                }
            }

        // Una parola più larga dell'intera riga resta intera su una riga sua.
        public static List<string> WrapText(string testo, bool grassetto, float larghezzaMax)
            {
            var righe = new List<string>();
            string corrente = "";
            // Greedy wrapping: the first word always goes onto an empty line, repeated spaces
            // collapse into one, and an empty or all-space text gives an empty list.
            foreach (string parola in testo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                string prova = corrente == "" ? parola : corrente + " " + parola;
                if (corrente != "" && LarghezzaStringa(prova, grassetto) > larghezzaMax)
                    { righe.Add(corrente); corrente = parola; }
                else corrente = prova;
                }
            if (corrente != "") righe.Add(corrente);
            return righe;
            }
    }

    /// <summary>
    /// Plain holder of one party's data; every string field starts as "" rather than null.
    /// </summary>
    public sealed class PartyInfo
    {
        private bool costituita, assistita;
        private string lato = "";
        private string nome = "";
        private string codiceFiscale = "";
        private string pecParte = "";
        private string difensore = "";
        private string pecDifensore = "";

        public string Lato { get => lato; set => lato = value; }
        public string Nome { get => nome; set => nome = value; }
        public string CodiceFiscale { get => codiceFiscale; set => codiceFiscale = value; }
        public string PecParte { get => pecParte; set => pecParte = value; }
        public string Difensore { get => difensore; set => difensore = value; }
        public string PecDifensore { get => pecDifensore; set => pecDifensore = value; }
        public bool Costituita { get => costituita; set => costituita = value; }
        public bool Assistita { get => assistita; set => assistita = value; }

        // Indirizzo PEC a cui notificare (difensore se nominato, la persona stessa altrimenti).
        public string PecNotifica => PecDifensore != "" ? PecDifensore : PecParte;

        /// <summary>
        /// The display text is only the name.
        /// </summary>
        public override string ToString() => Nome;
    }
