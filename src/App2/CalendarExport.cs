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
    private static string EscapeText(string w)
    {
        return w.Replace(Resources.Labels.jo(), Resources.Labels.jP()).Replace(Resources.Labels.jp(), Resources.Labels.jQ()).Replace(Resources.Labels.hs(), Resources.Labels.jq()).Replace(Resources.Labels.ao(), Resources.Labels.jR()).Replace(Resources.Labels.aP(), Resources.Labels.jR());
    }

    /// <summary>
    /// Serializza gli eventi senza esito come VCALENDAR/VEVENT iCalendar (RFC 5545), in ordine di inizio.
    /// DTSTAMP in UTC. Restituisce il contenuto e il numero di eventi esportati.
    /// </summary>
    public static (string Contenuto, int Numero) BuildCalendar(IEnumerable<CaseFile> w, CalendarSettings x)
    {
        var y = HolidayCalendar.BuildReminders(w, DateTime.Today, x)
            .Where(e => e.Esito == Resources.Labels.j()).OrderBy(e => e.Inizio).ToList();
        var z = Math.Max(5, x.DurataMinuti);
        string aa = System.DateTime.UtcNow.ToString(Resources.Labels.jr());
        List<string> ab = new List<string> { Resources.Labels.jS(), Resources.Labels.js(), Resources.Labels.jT(), Resources.Labels.jt() };
        foreach (var ae in y)
        {
            ab.Add(Resources.Labels.jU());
            ab.Add(Resources.Labels.ju() + ae.Id + Resources.Labels.jV());
            ab.Add(Resources.Labels.jv() + aa);
            if (ae.ConOra)
            {
                ab.Add(Resources.Labels.jW() + ae.Inizio.ToString(Resources.Labels.jw()));
                ab.Add(Resources.Labels.jX() + ae.Inizio.AddMinutes(z).ToString(Resources.Labels.jw()));
            }
            else
            {
                ab.Add(Resources.Labels.jx() + ae.Inizio.ToString(Resources.Labels.jY()));
                ab.Add(Resources.Labels.jy() + ae.Inizio.AddDays(1d).ToString(Resources.Labels.jY()));
            }
            ab.Add(Resources.Labels.jZ() + EscapeText(ae.Titolo));
            ab.Add(Resources.Labels.jz() + EscapeText(ae.Luogo));
            ab.Add(Resources.Labels.KA() + EscapeText(ae.Descrizione));
            ab.Add(Resources.Labels.Ka());
        }
        ab.Add(Resources.Labels.KB());
        return (string.Join(Resources.Labels.ao(), ab) + Resources.Labels.ao(), y.Count);
    }

    /// <summary>Scrive il contenuto in un file UTF-8 senza BOM.</summary>
    public static void WriteFile(string w, string x)
    {
        File.WriteAllText(w, x, new UTF8Encoding(false));
    }
}
