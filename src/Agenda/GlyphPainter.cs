/*
 * Draws each Glifo icon as strokes on a 24-unit grid, which DrawGlyph maps onto any rectangle by
 * translating and scaling the Graphics transform. CreateGlyphBitmap wraps DrawGlyph to produce a
 * transparent square bitmap of a given pixel size. Every shape uses one round-capped pen and one
 * solid brush in the caller's colour. Rounded boxes come from Theme.CreateRoundedRectPath. The
 * caller's Graphics state is saved before drawing and restored afterwards.
 */
using System.Drawing.Drawing2D;
using PttStile;

namespace Agenda;

/// <summary>
/// Icone disegnate con GDI+ su una griglia 24x24: nessuna risorsa da distribuire.
/// </summary>
public static class GlyphPainter
{
    public static void DrawGlyph(Graphics grafica, Glifo glifo, RectangleF rettangolo, Color colore)
    {
        // Nessuno returns before Save, so nothing is drawn and the Graphics is left untouched.
        if (glifo == Glifo.Nessuno) return;
        // The Restore at the end undoes the translate, scale and anti-alias changes, so they do
        // not leak into the caller's later drawing.
        var stato = grafica.Save();
        grafica.SmoothingMode = SmoothingMode.AntiAlias;
        grafica.TranslateTransform(rettangolo.X, rettangolo.Y);
        // Separate X and Y factors map the grid onto the rectangle. A 48x48 rectangle gives factor
        // 2, so grid point (12,12) lands at (24,24). A non-square rectangle stretches the glyph.
        grafica.ScaleTransform(rettangolo.Width / 24f, rettangolo.Height / 24f);
        // Pen width is in grid units and scales with the transform, so the 1.9 stroke is about 3.8
        // px at 48 px. Round caps and joins soften the ends and corners of short strokes.
        using var penna = new Pen(colore, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var pieno = new SolidBrush(colore);
        switch (glifo)
        {
            case Glifo.Aggiorna:
                // GDI+ angles run clockwise from the positive x axis. Starting at 330 and sweeping
                // 300 ends at 270, the top of the circle, which leaves a 60-degree gap at the
                // upper right. The chevron drawn next sits at the arc's top end.
                grafica.DrawArc(penna, 4.5f, 4.5f, 15f, 15f, 330f, 300f);
                grafica.DrawLines(penna, new[] { new PointF(9.6f, 1.8f), new PointF(12.6f, 4.6f), new PointF(9.8f, 7.6f) });
                break;
            case Glifo.Documento:
            case Glifo.Documenti:
                // Draws the page outline with a folded top-right corner. The polyline runs round
                // the page, back to the fold start (14,3), then along the fold's inner edges.
                // TuttiLetti repeats the same points.
                grafica.DrawLines(penna, new[] { new PointF(14f, 3f), new PointF(6f, 3f), new PointF(6f, 21f), new PointF(18f, 21f), new PointF(18f, 7f), new PointF(14f, 3f), new PointF(14f, 7f), new PointF(18f, 7f) });
                // Documento adds two text lines, while Documenti adds a downward arrow instead.
                if (glifo == Glifo.Documento) { grafica.DrawLine(penna, 9, 12, 15, 12); grafica.DrawLine(penna, 9, 16, 15, 16); }
                else { grafica.DrawLine(penna, 12, 10, 12, 17); grafica.DrawLines(penna, new[] { new PointF(9f, 14.5f), new PointF(12f, 17.5f), new PointF(15f, 14.5f) }); }
                break;
            case Glifo.Cartella:
                grafica.DrawPolygon(penna, new[] { new PointF(3f, 6f), new PointF(9.5f, 6f), new PointF(11.5f, 8.5f), new PointF(21f, 8.5f), new PointF(21f, 19f), new PointF(3f, 19f) });
                grafica.DrawLine(penna, 3, 11, 21, 11);
                break;
            case Glifo.Letto:
                grafica.DrawEllipse(penna, 3, 3, 18, 18);
                grafica.DrawLines(penna, new[] { new PointF(8f, 12.5f), new PointF(11f, 15.5f), new PointF(16.5f, 9f) });
                break;
            case Glifo.TuttiLetti:
                grafica.DrawLines(penna, new[] { new PointF(14f, 3f), new PointF(6f, 3f), new PointF(6f, 21f), new PointF(18f, 21f), new PointF(18f, 7f), new PointF(14f, 3f), new PointF(14f, 7f), new PointF(18f, 7f) });
                grafica.DrawLines(penna, new[] { new PointF(9f, 14f), new PointF(11.2f, 16.3f), new PointF(15.2f, 11.6f) });
                break;
            case Glifo.Calendario:
                using (var calendario = Theme.CreateRoundedRectPath(new RectangleF(3, 5, 18, 16), 2.5f)) grafica.DrawPath(penna, calendario);
                grafica.DrawLine(penna, 3, 10, 21, 10);
                grafica.DrawLine(penna, 8, 3, 8, 7);
                grafica.DrawLine(penna, 16, 3, 16, 7);
                // Each dot is a 2x2 circle centred on the listed point, hence the offset of 1 on
                // both axes. For example, (8,14) fills 7..9 by 13..15.
                foreach (var puntino in new[] { new PointF(8, 14), new PointF(12, 14), new PointF(16, 14), new PointF(8, 17.5f), new PointF(12, 17.5f) })
                    grafica.FillEllipse(pieno, puntino.X - 1, puntino.Y - 1, 2, 2);
                break;
            case Glifo.Stop:
                grafica.DrawEllipse(penna, 3, 3, 18, 18);
                break;
            case Glifo.Scarica:
                grafica.DrawLine(penna, 12, 4, 12, 15);
                grafica.DrawLines(penna, new[] { new PointF(7.5f, 10.5f), new PointF(12f, 15f), new PointF(16.5f, 10.5f) });
                grafica.DrawLines(penna, new[] { new PointF(4f, 15), new PointF(4f, 20f), new PointF(20f, 20f), new PointF(20f, 15f) });
                break;
            case Glifo.Cerca:
            case Glifo.TiTrovo:
                grafica.DrawEllipse(penna, 4, 4, 12, 12);
                grafica.DrawLine(penna, 14.6f, 14.6f, 20f, 20f);
                break;
            case Glifo.Impostazioni:
                grafica.DrawEllipse(penna, 9, 9, 6, 6);
                grafica.DrawEllipse(penna, 5.2f, 5.2f, 13.6f, 13.6f);
                // The teeth use a separate 3-unit pen with default flat caps, so they end bluntly,
                // unlike the rounded strokes of penna.
                using (var dente = new Pen(colore, 3f))
                    for (var k = 0; k < 8; k++)
                    {
                        // There are eight teeth at 45-degree steps, each a radial segment from
                        // radius 7.4 (just outside the 6.8 ring) to 9.6. For k=2, a is pi/2 and
                        // the tooth runs from (12,19.4) to (12,21.6).
                        var a = k * Math.PI / 4;
                        grafica.DrawLine(dente, 12 + (float)Math.Cos(a) * 7.4f, 12 + (float)Math.Sin(a) * 7.4f, 12 + (float)Math.Cos(a) * 9.6f, 12 + (float)Math.Sin(a) * 9.6f);
                    }
                break;
            case Glifo.Chiave:
                // The circle is centred at (6.5,12.5) with radius 4, so the shaft starts on its
                // right edge at x=10.5.
                grafica.DrawEllipse(penna, 2.5f, 8.5f, 8f, 8f);
                grafica.DrawLines(penna, new[] { new PointF(10.5f, 12.5f), new PointF(21f, 12.5f), new PointF(21f, 16) });
                grafica.DrawLine(penna, 17, 12.5f, 17, 15.5f);
                break;
            case Glifo.Licenza:
                using (var scudo = new GraphicsPath())
                {
                    scudo.AddLine(12, 3, 19, 6);
                    scudo.AddLine(19, 6, 19, 11);
                    // Two Bezier curves form the rounded lower half and meet at (12,21).
                    // CloseFigure then joins (5,6) back to the apex (12,3).
                    scudo.AddBezier(19, 11, 19, 16, 16, 19.5f, 12, 21);
                    scudo.AddBezier(12, 21, 8, 19.5f, 5, 16, 5, 11);
                    scudo.AddLine(5, 11, 5, 6);
                    scudo.CloseFigure();
                    grafica.DrawPath(penna, scudo);
                }
                grafica.DrawLines(penna, new[] { new PointF(9f, 12f), new PointF(11.2f, 14.2f), new PointF(15f, 10f) });
                break;
            case Glifo.Esci:
                grafica.DrawLines(penna, new[] { new PointF(14f, 4f), new PointF(19f, 4f), new PointF(19f, 20f), new PointF(14f, 20f) });
                grafica.DrawLine(penna, 4, 12, 15, 12);
                grafica.DrawLines(penna, new[] { new PointF(11f, 8f), new PointF(15f, 12f), new PointF(11f, 16f) });
                break;
            case Glifo.Casa:
                grafica.DrawLines(penna, new[] { new PointF(3, 11f), new PointF(12f, 3.5f), new PointF(21, 11f) });
                grafica.DrawLines(penna, new[] { new PointF(5.5f, 9.5f), new PointF(5.5f, 20), new PointF(18.5f, 20), new PointF(18.5f, 9.5f) });
                grafica.DrawLines(penna, new[] { new PointF(10, 20), new PointF(10f, 14), new PointF(14f, 14), new PointF(14, 20) });
                break;
            case Glifo.Corte:
                grafica.DrawPolygon(penna, new[] { new PointF(3, 9f), new PointF(12f, 4f), new PointF(21, 9f) });
                foreach (var colonna in new[] { 6f, 10f, 14f, 18f }) grafica.DrawLine(penna, colonna, 11.5f, colonna, 17.5f);
                grafica.DrawLine(penna, 3, 20, 21, 20);
                break;
            case Glifo.Segnale:
                // Both arcs start at 225 and sweep 90, giving the upper quarter of circles centred
                // at (12,16) with radii 10 and 6. The filled dot below them is centred at (12,18).
                grafica.DrawArc(penna, 2, 6, 20, 20, 225, 90);
                grafica.DrawArc(penna, 6, 10, 12, 12, 225, 90);
                grafica.FillEllipse(pieno, 10.4f, 16.4f, 3.2f, 3.2f);
                break;
            case Glifo.Google:
                using (var calendario = Theme.CreateRoundedRectPath(new RectangleF(3, 5, 18, 16), 2.5f)) grafica.DrawPath(penna, calendario);
                grafica.DrawLine(penna, 8, 3, 8, 7);
                grafica.DrawLine(penna, 16, 3, 16, 7);
                // The arc from 45 sweeping 270 leaves a gap on the right of the circle centred at
                // (12,14). The bar runs from that centre out to x=16.2.
                grafica.DrawArc(penna, 7.5f, 9.5f, 9f, 9f, 45f, 270f);
                grafica.DrawLine(penna, 12, 14f, 16.2f, 14f);
                break;
            case Glifo.Salva:
                grafica.DrawPolygon(penna, new[] { new PointF(4, 4f), new PointF(17, 4f), new PointF(20, 7f), new PointF(20, 20f), new PointF(4, 20f) });
                grafica.DrawRectangle(penna, 8, 4, 7, 5);
                grafica.DrawRectangle(penna, 7.5f, 13, 9, 7);
                break;
            case Glifo.Verifica:
                grafica.DrawEllipse(penna, 3, 3, 18, 18);
                grafica.DrawLine(penna, 12f, 7.5f, 12f, 13);
                grafica.FillEllipse(pieno, 10.8f, 15.3f, 2.4f, 2.4f);
                break;
            case Glifo.Carta:
                using (var taglio = Theme.CreateRoundedRectPath(new RectangleF(2, 5f, 20, 14f), 2.2f)) grafica.DrawPath(penna, taglio);
                using (var mrz = Theme.CreateRoundedRectPath(new RectangleF(5, 9, 5.5f, 4.5f), 1f)) grafica.DrawPath(penna, mrz);
                grafica.DrawLine(penna, 13.5f, 10f, 19f, 10f);
                grafica.DrawLine(penna, 13.5f, 13.5f, 17f, 13.5f);
                break;
            case Glifo.Stampa:
                grafica.DrawLines(penna, new[] { new PointF(7, 8f), new PointF(7, 3), new PointF(17, 3), new PointF(17, 8f) });
                using (var corpo = Theme.CreateRoundedRectPath(new RectangleF(3, 8f, 18, 9f), 2f)) grafica.DrawPath(penna, corpo);
                grafica.DrawRectangle(penna, 7, 14f, 10, 7);
                grafica.FillEllipse(pieno, 16.8f, 10.2f, 1.8f, 1.8f);
                break;
            case Glifo.Pulsante:
                grafica.DrawLine(penna, 4, 12, 19, 12);
                grafica.DrawLines(penna, new[] { new PointF(13f, 6f), new PointF(19f, 12f), new PointF(13f, 18f) });
                break;
        }
        // Restore is reached for every value, including any glyph without a case, which draws
        // nothing.
        grafica.Restore(stato);
    }

    /// <summary>Bitmap trasparente del glifo.</summary>
    public static Bitmap CreateGlyphBitmap(Glifo glifo, int dimensione, Color colore)
    {
        // Format32bppArgb keeps an alpha channel, so the transparent Clear holds and only stroked
        // pixels become opaque. The caller owns the returned bitmap.
        var immagine = new Bitmap(dimensione, dimensione, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var grafica = Graphics.FromImage(immagine);
        grafica.Clear(Color.Transparent);
        // The rectangle covers the whole bitmap, so the scale is dimensione/24 per axis. At 16 px
        // the stroke is about 1.27 px.
        DrawGlyph(grafica, glifo, new RectangleF(0, 0, dimensione, dimensione), colore);
        return immagine;
    }
}
