/*
 * Turns the calendar entries produced by HolidayCalendar.BuildReminders into iCalendar text and
 * writes that text to disk. BuildCalendar filters and sorts the entries and emits one block of
 * property lines per entry. Every free-text value passes through EscapeText, which replaces ao(),
 * the same label later used to join the lines, so a value's own ao() sequences are replaced before
 * joining. The caller gets the text and the count of exported entries, and passes the text to
 * WriteFile separately.
 */
using System.Security.Cryptography;
using System.Text;
using StudioDesk.Scadenze;

namespace App2;

/// <summary>
/// Esportazione del calendario della consultazione in formato iCalendar (RFC 5545).
/// </summary>
public static class CalendarExport
{
    /// <summary>
    /// Prepara un testo per un valore iCalendar, sostituendo i caratteri speciali e gli a-capo.
    /// </summary>
    private static string EscapeText(string testo)
    {
        // The replacements run left to right, each over the result of the previous one, so
        // reordering them changes what gets replaced; ao() and aP() both end up as the same jR()
        // text.
        return testo.Replace(Resources.Labels.jo(), Resources.Labels.jP()).Replace(Resources.Labels.jp(), Resources.Labels.jQ()).Replace(Resources.Labels.hs(), Resources.Labels.jq()).Replace(Resources.Labels.ao(), Resources.Labels.jR()).Replace(Resources.Labels.aP(), Resources.Labels.jR());
    }

    /// <summary>
    /// Serializza gli eventi senza esito come VCALENDAR/VEVENT iCalendar (RFC 5545), in ordine di inizio.
    /// DTSTAMP in UTC. Restituisce il contenuto e il numero di eventi esportati.
    /// </summary>
    public static (string Contenuto, int Numero) BuildCalendar(IEnumerable<CaseFile> fascicoli, CalendarSettings impostazioni)
    {
        // Entries are generated from today, so past hearings and reminders never reach the export.
        // Only entries whose Esito equals the j() label survive, and OrderBy then sorts them by
        // start, keeping ties in generation order.
        var eventi = HolidayCalendar.BuildReminders(fascicoli, DateTime.Today, impostazioni)
            .Where(e => e.Esito == Resources.Labels.j()).OrderBy(e => e.Inizio).ToList();
        // Timed events last the configured number of minutes but never less than 5: a setting of 0
        // or -30 gives 5, while 45 stays 45.
        var durata = Math.Max(5, impostazioni.DurataMinuti);
        // The stamp is taken once before the loop, so every event in one export carries the
        // identical stamp value.
        string timbro = System.DateTime.UtcNow.ToString(Resources.Labels.jr());
        List<string> righe = new List<string> { Resources.Labels.jS(), Resources.Labels.js(), Resources.Labels.jT(), Resources.Labels.jt() };
        foreach (var evento in eventi)
        {
            righe.Add(Resources.Labels.jU());
            righe.Add(Resources.Labels.ju() + evento.Id + Resources.Labels.jV());
            righe.Add(Resources.Labels.jv() + timbro);
            if (evento.ConOra)
            {
                righe.Add(Resources.Labels.jW() + evento.Inizio.ToString(Resources.Labels.jw()));
                righe.Add(Resources.Labels.jX() + evento.Inizio.AddMinutes(durata).ToString(Resources.Labels.jw()));
            }
            else
            {
                righe.Add(Resources.Labels.jx() + evento.Inizio.ToString(Resources.Labels.jY()));
                // All-day entries get an end one day after the start, covering that single day.
                righe.Add(Resources.Labels.jy() + evento.Inizio.AddDays(1d).ToString(Resources.Labels.jY()));
            }
            righe.Add(Resources.Labels.jZ() + EscapeText(evento.Titolo));
            righe.Add(Resources.Labels.jz() + EscapeText(evento.Luogo));
            righe.Add(Resources.Labels.KA() + EscapeText(evento.Descrizione));
            righe.Add(Resources.Labels.Ka());
        }
        righe.Add(Resources.Labels.KB());
        // A trailing ao() follows the last line, so the output ends with a terminator like every
        // other line. The count is of filtered entries, so it is zero when nothing qualifies,
        // while the text still holds the four header lines and the closing line.
        return (string.Join(Resources.Labels.ao(), righe) + Resources.Labels.ao(), eventi.Count);
    }

    /// <summary>Scrive il contenuto in un file UTF-8 senza BOM.</summary>
    public static void WriteFile(string percorso, string contenuto)
    {
        File.WriteAllText(percorso, contenuto, new UTF8Encoding(false));
    }
}
