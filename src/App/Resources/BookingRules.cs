/*
 * Computes the Easter date and Italian public holidays, and uses them to count back from a hearing
 * date to deposit deadlines that skip August and land on a working day. ExpandEvents copies each
 * event from HearingTools.ExtractEvents and, when the settings ask for it, appends up to two
 * derived deadline events with ids hashed from the source id. ParseNumbers turns free text into at
 * most five distinct integers, optionally rounded to whole multiples of 1440.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Texts = Resources2.Texts;

namespace App.Resources;

/// <summary>
/// Festività (con calcolo di Pasqua), feria di agosto e scadenze di deposito.
/// </summary>
public static class BookingRules
{
    /// <summary>
    /// Days counted back from the event, with August days not counted, for the first deposit
    /// deadline; the second uses SecondDepositDays the same way.
    /// </summary>
    public const int FirstDepositDays = 20;

    public const int SecondDepositDays = 10;

    /// <summary>Calcola la data della Domenica di Pasqua per un anno (algoritmo di Butcher).</summary>
    public static DateTime EasterSunday(int year)
    {
        int golden = year % 19;
        int century = year / 100;
        int yearOfCentury = year % 100;
        int centuryQuarter = century / 4;
        int centuryRemainder = century % 4;
        int correction = (century + 8) / 25;
        int moonCorrection = (century - correction + 1) / 3;
        int epact = (19 * golden + century - centuryQuarter - moonCorrection + 15) % 30;
        int yearQuarter = yearOfCentury / 4;
        int yearRemainder = yearOfCentury % 4;
        int weekday = (32 + 2 * centuryRemainder + 2 * yearQuarter - epact - yearRemainder) % 7;
        int shift = (golden + 11 * epact + 22 * weekday) / 451;
        // Every step is integer division or remainder, and the month comes out as 3 or 4: if epact
        // + weekday − 7·shift equals 9, the sum 123 gives month 123 / 31 = 3 and day 123 % 31 + 1
        // = 31.
        int month = (epact + weekday - 7 * shift + 114) / 31;
        int day = (epact + weekday - 7 * shift + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>Fine settimana, Lunedì dell'Angelo e festività nazionali italiane.</summary>
    public static bool IsHoliday(DateTime date)
    {
        // Saturdays and Sundays count as holidays too, so anything stepping over holidays also
        // steps over weekends.
        DayOfWeek dayOfWeek = date.DayOfWeek;
        if (dayOfWeek == DayOfWeek.Sunday || dayOfWeek == DayOfWeek.Saturday)
        {
            return true;
        }
        DateTime day = date.Date;
        DateTime easter = EasterSunday(date.Year);
        // Easter Monday is the only movable holiday; Easter is recomputed for the date's year on
        // every call and compared against the date with its time dropped.
        if (day == easter.AddDays(1.0))
        {
            return true;
        }
        int month = date.Month;
        int dayOfMonth = date.Day;
        // Fixed national holidays by month; any other day, and any month without a case, is a
        // working day.
        switch (month)
        {
            case 1:
                return dayOfMonth == 1 || dayOfMonth == 6;
            case 4:
                return dayOfMonth == 25;
            case 5:
            case 11:
                return dayOfMonth == 1;
            case 6:
                return dayOfMonth == 2;
            case 8:
                return dayOfMonth == 15;
            case 12:
                return dayOfMonth == 8 || dayOfMonth == 25 || dayOfMonth == 26;
            default:
                return false;
        }
    }

    /// <summary>
    /// Arretra di un numero di giorni esclusi quelli di agosto, poi di un altro giorno
    /// e oltre i festivi/fine settimana.
    /// </summary>
    public static DateTime ShiftBackSkippingAugust(DateTime date, int days)
    {
        DateTime current = date.Date;
        int counted = 0;
        // August days are stepped over without being counted, so 20 days back from the 9th of
        // September counts 8 September days, skips all of August and stops on the 20th of July;
        // zero or negative days run no steps.
        while (counted < days)
        {
            current = current.AddDays(-1.0);
            if (current.Month != 8)
            {
                counted++;
            }
        }
        // One more day is always taken off, even when days is zero, and the result then moves back
        // past weekends and holidays, never forward.
        current = current.AddDays(-1.0);
        while (IsHoliday(current))
        {
            current = current.AddDays(-1.0);
        }
        return current;
    }

    /// <summary>Id stabile di una scadenza derivata da un evento.</summary>
    private static string DerivedId(string id, string kind) => Texts.hQ() + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id + Texts.fL() + kind))).ToLowerInvariant();

    /// <summary>
    /// Eventi del calendario con, per quelli con l'esito previsto, le scadenze di deposito
    /// calcolate a ritroso escludendo agosto e i festivi.
    /// </summary>
    public static List<CalendarEvent> ExpandEvents(IEnumerable<CaseFile> items, DateTime today, AgendaSettings settings)
    {
        List<CalendarEvent> result = new List<CalendarEvent>();
        foreach (CalendarEvent ev in HearingTools.ExtractEvents(items, today, settings.TitoloEvento, settings.SigleCorti))
        {
            // Every source event is kept; its time flag survives only when EventoConOrario is set,
            // otherwise it becomes date-only.
            result.Add(ev with { ConOra = ev.ConOra && settings.EventoConOrario });
            // Deadlines are derived only when enabled and only for events whose outcome equals
            // Texts.E(); events of type Texts.hq() also need TerminiSospensiva.
            if (settings.TerminiDeposito && ev.Esito == Texts.E())
            {
                if (ev.Tipo != Texts.hq() || settings.TerminiSospensiva)
                {
                    (string, int, string)[] deadlines = new (string, int, string)[2]
                    {
                        (Texts.hR(), FirstDepositDays, Texts.hr()),
                        (Texts.hS(), SecondDepositDays, Texts.hs())
                    };
                    foreach (var (kind, days, label) in deadlines)
                    {
                        DateTime dueDate = ShiftBackSkippingAugust(ev.Inizio, days);
                        // Deadlines already before today are dropped, while the source event
                        // itself is always kept.
                        if (dueDate >= today.Date)
                        {
                            string text = $"{Texts.hT()}{kind}{Texts.bX()}{days}{Texts.ht()}{ev.Inizio.ToString(Texts.CG())}{Texts.hU()}" + Texts.hu() + ev.Descrizione;
                            // Derived events follow their source in the list, are date-only, and
                            // carry outcome Texts.E(), so the exporter's outcome filter keeps
                            // them. DerivedId hashes the source id and kind with SHA-1, so the
                            // same deadline gets the same id on every run.
                            result.Add(new CalendarEvent(DerivedId(ev.Id, kind), $"{Texts.hV()}{label}{Texts.hv()}{ev.Inizio.ToString(Texts.CG())}{Texts.hW()}{ev.Titolo}", dueDate, ConOra: false, Texts.E(), ev.Luogo, text, Texts.hw()));
                        }
                    }
                }
            }
        }
        return result;
    }

    public static List<int> ParseNumbers(string text, bool allDay)
    {
        // Input equal to Texts.Fe() gives an empty list, while null or blank input gives null, so
        // callers can tell the two cases apart.
        if (text == Texts.Fe())
        {
            return new List<int>();
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Tokens are split on commas, semicolons and spaces; anything that does not parse as an
        // int is dropped.
        IEnumerable<int> numbers = from x in text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                   where int.TryParse(x, out var _)
                                   select int.Parse(x);
        if (allDay)
        {
            // Each value is rounded up to a multiple of 1440, at least 1440, and then 540 is
            // subtracted: 30 becomes 900, 1500 becomes 2340, and zero or negative values become
            // 900.
            numbers = from n in numbers
                      select Math.Max(1, (n + 1439) / 1440) * 1440 - 540;
        }
        // Duplicates are removed after rounding, so values that round alike merge; the first five
        // distinct values in input order are kept.
        return numbers.Distinct().Take(5).ToList();
    }
}
