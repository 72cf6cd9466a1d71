/*
 * Turns expanded hearing events into iCalendar text and writes text files. BuildCalendar takes
 * today's events from BookingRules.ExpandEvents, keeps those with outcome Texts.E() and sorts them
 * by start. It then emits one VEVENT per event with escaped text fields and returns the text with
 * the event count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Texts = Resources2.Texts;

namespace App.Resources;

/// <summary>
/// Esportazione delle udienze in formato iCalendar (RFC 5545).
/// </summary>
public static class CalendarExporter
{
    /// <summary>
    /// Backslashes are doubled first, so the ones added before ';', ',' and newlines are not
    /// doubled again; CRLF is replaced before LF so it becomes a single \n.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>Genera il testo iCalendar dall'elenco delle udienze (per l'ICS esportabile).</summary>
    public static (string Ics, int Count) BuildCalendar(IEnumerable<CaseFile> items, AgendaSettings settings)
    {
        List<CalendarEvent> events = BookingRules.ExpandEvents(items, DateTime.Today, settings).Where(ev => ev.Esito == Texts.E()).OrderBy(ev => ev.Inizio).ToList();
        // Timed events last the configured minutes, but never less than 5.
        int duration = Math.Max(5, settings.DurataMinuti);
        // One UTC stamp is shared by every event in the export.
        string stamp = DateTime.UtcNow.ToString(Texts.hG());
        List<string> lines = new List<string> { "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//PTT Toscana - Consultazione//IT", "CALSCALE:GREGORIAN" };
        foreach (CalendarEvent ev in events)
        {
            lines.Add("BEGIN:VEVENT");
            lines.Add(Texts.hJ() + ev.Id + Texts.hj());
            lines.Add(Texts.hK() + stamp);
            if (ev.ConOra)
            {
                lines.Add(Texts.hk() + ev.Inizio.ToString(Texts.hL()));
                lines.Add(Texts.hl() + ev.Inizio.AddMinutes(duration).ToString(Texts.hL()));
            }
            else
            {
                // Date-only events end on the following day, because an iCalendar date end is
                // exclusive.
                lines.Add(Texts.hM() + ev.Inizio.ToString(Texts.hm()));
                lines.Add(Texts.hN() + ev.Inizio.AddDays(1.0).ToString(Texts.hm()));
            }
            lines.Add(Texts.hn() + Escape(ev.Titolo));
            lines.Add(Texts.hO() + Escape(ev.Luogo));
            lines.Add(Texts.ho() + Escape(ev.Descrizione));
            lines.Add(Texts.hP());
        }
        lines.Add(Texts.hp());
        // The text ends with a separator after the last line, and Count is the number of events
        // written.
        return (string.Join(Texts.k(), lines) + Texts.k(), events.Count);
    }

    /// <summary>Scrive una stringa in UTF-8 senza BOM su un file.</summary>
    public static void SaveFile(string path, string content)
    {
        // Any existing file at the path is overwritten.
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}
