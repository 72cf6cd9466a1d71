using PttStile;

namespace Agenda;

/// <summary>
/// Aspetto comune delle griglie e colonne disegnate a mano: stato, pulsante, azione, icona e badge.
/// Le colonne sono riconosciute per nome, quindi valgono anche per quelle create dal binding dopo la chiamata.
/// </summary>
public static class GridStyling
{
    /// <summary>Griglia piana: sfondo bianco, intestazioni chiare, righe alterne e selezione tenue.</summary>
    public static void StyleDataGridView(DataGridView griglia)
    {
        griglia.BackgroundColor = Color.White;
        griglia.BorderStyle = BorderStyle.None;
        griglia.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        griglia.GridColor = Theme.BorderLight;
        griglia.RowHeadersVisible = false;
        griglia.AllowUserToResizeRows = false;
        griglia.EnableHeadersVisualStyles = false;
        griglia.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        griglia.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        griglia.ColumnHeadersHeight = Theme.ScaleForDpi(griglia, 34);
        griglia.ColumnHeadersDefaultCellStyle.BackColor = Theme.Surface;
        griglia.ColumnHeadersDefaultCellStyle.ForeColor = Theme.PrimaryDark;
        // The header keeps its colours when selected, so a selected column does not look highlighted.
        griglia.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Surface;
        griglia.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.PrimaryDark;
        griglia.ColumnHeadersDefaultCellStyle.Font = Theme.CreateFallbackFont(9.5f);
        griglia.DefaultCellStyle.Font = Theme.CreateFont(9.5f);
        griglia.DefaultCellStyle.ForeColor = Theme.TextPrimary;
        griglia.DefaultCellStyle.SelectionBackColor = Theme.InfoBackground;
        griglia.DefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
        griglia.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        griglia.AlternatingRowsDefaultCellStyle.BackColor = Theme.SurfaceLight;
        griglia.RowTemplate.Height = Theme.ScaleForDpi(griglia, 28);
    }

    /// <summary>
    /// Colonna di stato a etichetta: le righe con la colonna booleana <paramref name="colonnaNovita"/> vera
    /// hanno lo stato in evidenza e la data di <paramref name="colonnaData"/> in grassetto.
    /// </summary>
    public static void AddStatusColumn(DataGridView griglia, string colonnaStato, string colonnaData, string colonnaNovita)
    {
        Font grassetto = Theme.CreateFont(9.5f, FontStyle.Bold);
        griglia.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            string nome = griglia.Columns[e.ColumnIndex].Name;
            if (nome != colonnaStato && nome != colonnaData) return;
            // A missing flag column or a DBNull flag counts as no news.
            bool novita = griglia.Columns[colonnaNovita] is { } flag && griglia.Rows[e.RowIndex].Cells[flag.Index].Value is true;
            if (nome == colonnaStato)
            {
                e.CellStyle.ForeColor = novita ? Theme.WarningText : Theme.SuccessText;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                e.CellStyle.Font = grassetto;
                if (novita) e.CellStyle.BackColor = Theme.WarningBackground;
            }
            else if (novita) e.CellStyle.Font = grassetto;
        };
    }

    /// <summary>
    /// Colonna che mostra un pulsante con glifo e testo nelle righe per cui <paramref name="mostra"/> (indice di riga)
    /// è vero; le altre restano vuote. Il suggerimento compare sopra il pulsante.
    /// </summary>
    public static void AddButtonColumn(DataGridView griglia, string colonna, Glifo glifo, string testo, string suggerimento, Func<int, bool> mostra)
    {
        griglia.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || griglia.Columns[e.ColumnIndex].Name != colonna) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            if (mostra(e.RowIndex)) DrawPill(e.Graphics, griglia, e.CellBounds, glifo, testo, Color.White, Theme.Primary, Theme.PrimaryDark);
            e.Handled = true;
        };
        griglia.CellToolTipTextNeeded += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && griglia.Columns[e.ColumnIndex].Name == colonna && mostra(e.RowIndex)) e.ToolTipText = suggerimento;
        };
        HandCursor(griglia, (riga, nome) => nome == colonna && mostra(riga));
    }

    /// <summary>
    /// Colonna del segno di novità (<paramref name="colonnaSegno"/>, in evidenza se piena) e colonna d'azione
    /// (<paramref name="colonnaAzione"/>, testo a collegamento e cursore a mano dove c'è un'azione).
    /// </summary>
    public static void AddActionColumn(DataGridView griglia, string colonnaSegno, string colonnaAzione)
    {
        Font sottolineato = Theme.CreateFont(9.5f, FontStyle.Underline);
        Font grassetto = Theme.CreateFont(9.5f, FontStyle.Bold);
        griglia.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || string.IsNullOrEmpty(e.Value as string)) return;
            string nome = griglia.Columns[e.ColumnIndex].Name;
            if (nome == colonnaSegno)
            {
                e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = Theme.AmberStrong;
                e.CellStyle.Font = grassetto;
                e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            else if (nome == colonnaAzione)
            {
                e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = Theme.LinkBlue;
                e.CellStyle.Font = sottolineato;
            }
        };
        HandCursor(griglia, (riga, nome) => nome == colonnaAzione && !string.IsNullOrEmpty(griglia.Rows[riga].Cells[nome].Value as string));
    }

    /// <summary>Colonna a icona: un segno di spunta al posto del testo nelle celle piene; il testo resta come suggerimento.</summary>
    public static void AddIconColumn(DataGridView griglia, string colonna)
    {
        griglia.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || griglia.Columns[e.ColumnIndex].Name != colonna) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            if (!string.IsNullOrEmpty(e.Value as string))
            {
                float lato = Theme.ScaleForDpi(griglia, 18);
                GlyphPainter.DrawGlyph(e.Graphics, Glifo.Letto, new RectangleF(e.CellBounds.X + (e.CellBounds.Width - lato) / 2, e.CellBounds.Y + (e.CellBounds.Height - lato) / 2, lato, lato), Theme.SuccessText);
            }
            e.Handled = true;
        };
        griglia.CellToolTipTextNeeded += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && griglia.Columns[e.ColumnIndex].Name == colonna) e.ToolTipText = griglia.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string ?? "";
        };
    }

    /// <summary>Colonna a badge: in ogni riga un'etichetta cliccabile con glifo e testo.</summary>
    public static void AddBadgeColumn(DataGridView griglia, string colonna, Glifo glifo, string testo)
    {
        griglia.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || griglia.Columns[e.ColumnIndex].Name != colonna) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            DrawPill(e.Graphics, griglia, e.CellBounds, glifo, testo, Theme.InfoBackground, Theme.InfoText, Theme.InfoText);
            e.Handled = true;
        };
        HandCursor(griglia, (_, nome) => nome == colonna);
    }

    /// <summary>
    /// Weights follow the column order; a zero weight keeps that column at its own width.
    /// </summary>
    public static void AutoSizeColumns(DataGridView griglia, float[] pesi)
    {
        griglia.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        for (int i = 0; i < pesi.Length && i < griglia.Columns.Count; i++)
        {
            if (pesi[i] > 0) griglia.Columns[i].FillWeight = pesi[i];
            else griglia.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        }
    }

    private static void HandCursor(DataGridView griglia, Func<int, string, bool> attiva)
    {
        griglia.CellMouseEnter += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && attiva(e.RowIndex, griglia.Columns[e.ColumnIndex].Name)) griglia.Cursor = Cursors.Hand;
        };
        griglia.CellMouseLeave += (_, _) => griglia.Cursor = Cursors.Default;
    }

    /// <summary>Etichetta arrotondata con glifo e testo, centrata nella cella e mai più larga di essa.</summary>
    private static void DrawPill(Graphics grafica, Control griglia, Rectangle cella, Glifo glifo, string testo, Color testoColore, Color sfondo, Color bordo)
    {
        float scala = Theme.GetDpiScale(griglia);
        using Font font = Theme.CreateFont(8.5f);
        Size misura = TextRenderer.MeasureText(testo, font);
        int lato = (int)(14 * scala);
        int larghezza = Math.Min(cella.Width - (int)(8 * scala), misura.Width + lato + (int)(18 * scala));
        int altezza = Math.Min(cella.Height - (int)(6 * scala), (int)(22 * scala));
        if (larghezza < 4 || altezza < 4) return;
        var riquadro = new RectangleF(cella.X + (cella.Width - larghezza) / 2f, cella.Y + (cella.Height - altezza) / 2f, larghezza, altezza);
        grafica.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var percorso = Theme.CreateRoundedRectPath(riquadro, altezza / 2f))
        using (var pennello = new SolidBrush(sfondo))
        using (var penna = new Pen(bordo))
        {
            grafica.FillPath(pennello, percorso);
            grafica.DrawPath(penna, percorso);
        }
        GlyphPainter.DrawGlyph(grafica, glifo, new RectangleF(riquadro.X + 6 * scala, riquadro.Y + (altezza - lato) / 2f, lato, lato), testoColore);
        TextRenderer.DrawText(grafica, testo, font, new Rectangle((int)(riquadro.X + 6 * scala + lato + 2 * scala), (int)riquadro.Y, (int)(riquadro.Width - lato - 10 * scala), altezza), testoColore,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
