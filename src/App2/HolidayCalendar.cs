/*
 * Computes Italian non-working days and builds the full list of calendar entries. BuildReminders
 * is the hub: it takes hearing entries from EntryFormatter.A and adds two filing reminders per
 * eligible hearing. Reminder dates come from SubtractBusinessDays, which walks back over August
 * and over the non-working days found by IsHoliday and EasterSunday. The core's items from
 * CaseScheduler are appended last. Hearing keys are fetched from CaseScheduler first, so reminders
 * the core already covers are not duplicated. ParseNumberList is an independent helper for
 * user-entered number lists.
 */
namespace App2;

/// <summary>
/// Festività italiane e promemoria dei termini di deposito calcolati a ritroso dalle udienze.
/// </summary>
public static class HolidayCalendar
{
    /// <summary>Giorni del primo termine di deposito prima dell'udienza.</summary>
    public const int FirstReminderDays = 20;

    /// <summary>Giorni del secondo termine di deposito prima dell'udienza.</summary>
    public const int SecondReminderDays = 10;

    /// <summary>Domenica di Pasqua dell'anno indicato.</summary>
    public static DateTime EasterSunday(int anno)
    {
        // Gregorian computus using integer arithmetic only: aureo is the position in the 19-year
        // lunar cycle, and the century terms correct for skipped leap years and lunar drift.
        int aureo = anno % 19;
        int secolo = anno / 100;
        int annoDelSecolo = anno % 100;
        int quartoSecolo = secolo / 4;
        int restoSecolo = secolo % 4;
        int correzione = (secolo + 8) / 25;
        int correzioneLunare = (secolo - correzione + 1) / 3;
        int epatta = (19 * aureo + secolo - quartoSecolo - correzioneLunare + 15) % 30;
        int quartoAnno = annoDelSecolo / 4;
        int restoAnno = annoDelSecolo % 4;
        // epatta is at most 29 and restoAnno at most 3, so the sum never drops below zero and C#'s
        // remainder never goes negative.
        int giornoSettimana = (32 + 2 * restoSecolo + 2 * quartoAnno - epatta - restoAnno) % 7;
        int spostamento = (aureo + 11 * epatta + 22 * giornoSettimana) / 451;
        // The same sum gives both month and day: at 123, integer division by 31 gives month 3, and
        // the remainder 30 plus one gives day 31.
        int mese = (epatta + giornoSettimana - 7 * spostamento + 114) / 31;
        int giorno = (epatta + giornoSettimana - 7 * spostamento + 114) % 31 + 1;
        return new DateTime(anno, mese, giorno);
    }

    /// <summary>Sabato, domenica e festività nazionali italiane, compreso il lunedì dopo Pasqua.</summary>
    public static bool IsHoliday(DateTime data)
    {
        DayOfWeek giornoSettimana = data.DayOfWeek;
        // Weekends are checked first, which also covers Easter Sunday; only the Monday after it
        // needs its own test.
        if (giornoSettimana == DayOfWeek.Sunday || giornoSettimana == DayOfWeek.Saturday)
        {
            return true;
        }

        System.DateTime giorno = data.Date;
        System.DateTime pasqua = EasterSunday(data.Year);
        // Easter is recomputed for the date's year on every call.
        if (giorno == pasqua.AddDays(1d))
        {
            return true;
        }

        int mese = data.Month;
        int giornoDelMese = data.Day;
        // The remaining national holidays are fixed month and day pairs, matched regardless of
        // year.
        switch (mese)
        {
            case 1:
                return giornoDelMese == 1 || giornoDelMese == 6;
            case 4:
                return giornoDelMese == 25;
            case 5:
            case 11:
                return giornoDelMese == 1;
            case 6:
                return giornoDelMese == 2;
            case 8:
                return giornoDelMese == 15;
            case 12:
                return giornoDelMese == 8 || giornoDelMese == 25 || giornoDelMese == 26;
            default:
                return false;
        }
    }

    /// <summary>
    /// Conta a ritroso i giorni indicati senza contare quelli di agosto, poi arretra di un altro giorno
    /// e fino al primo giorno non festivo.
    /// </summary>
    public static DateTime SubtractBusinessDays(DateTime data, int giorni)
    {
        System.DateTime giorno = data.Date;
        int contati = 0;
        // August days are stepped over without being counted: counting 10 days back across August
        // moves through 10 non-August days plus all 31 August ones. With giorni zero or negative
        // the loop does nothing.
        while (contati < giorni)
        {
            giorno = giorno.AddDays(-1d);
            if (giorno.Month != 8)
            {
                contati++;
            }
        }

        // One further day back follows the count, and the date then keeps moving earlier until
        // IsHoliday is false, so the loop stops on the first earlier day that is neither a weekend
        // nor a holiday.
        giorno = giorno.AddDays(-1d);
        for (; IsHoliday(giorno); giorno = giorno.AddDays(-1d))
        {
        }

        return y;
    }

    /// <summary>Identificativo stabile del promemoria di un termine di deposito.</summary>
    private static string BuildReminderId(string idEvento, string etichetta)
    {
        // Hashing the hearing id together with the reminder label gives each of a hearing's two
        // reminders its own id, unchanged between runs.
        return Resources.Labels.KC() + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(idEvento + Resources.Labels.hX() + etichetta))).ToLowerInvariant();
    }

    /// <summary>
    /// Gli eventi del calendario: udienze dei fascicoli, promemoria dei termini di deposito
    /// e voci d'agenda del core.
    /// </summary>
    public static List<CalendarEntry> BuildReminders(IEnumerable<CaseFile> fascicoli, System.DateTime dallaData, CalendarSettings impostazioni)
    {
        System.Collections.Generic.List<CalendarEntry> result = new System.Collections.Generic.List<CalendarEntry>();
        // Hearing keys are collected once before the loop and reused for every entry; the set is
        // empty when no core service is active for this folder.
        System.Collections.Generic.HashSet<string> chiaviUdienze = CaseScheduler.CollectHearingKeys(fascicoli);
        foreach (var evento in EntryFormatter.A(fascicoli, dallaData, impostazioni.TitoloEvento, impostazioni.SigleCorti))
        {
            // The hearing keeps its time only when the settings also allow timed events. It is
            // always added, whatever its outcome.
            var item = evento with { ConOra = evento.ConOra && impostazioni.EventoConOrario };
            result.Add(item);
            // Reminders are built only when filing terms are on and the Esito equals the j()
            // label. An entry of type Kk() also needs TerminiSospensiva.
            if (!impostazioni.TerminiDeposito || evento.Esito != Resources.Labels.j() || (evento.Tipo == Resources.Labels.Kk() && !impostazioni.TerminiSospensiva))
            {
                continue;
            }

            var termini = new[]
            {
                (Etichetta: Resources.Labels.KL(), Giorni: FirstReminderDays, Titolo: Resources.Labels.Kl()),
                (Etichetta: Resources.Labels.KM(), Giorni: SecondReminderDays, Titolo: Resources.Labels.Km())
            };
            foreach (var termine in termini)
            {
                var etichetta = termine.Etichetta;
                var giorni = termine.Giorni;
                string titolo = termine.Titolo;
                // A reminder is skipped when the core holds a hearing item whose key equals this
                // entry's id joined through hX() with the reminder label.
                if (!chiaviUdienze.Contains(evento.Id + Resources.Labels.hX() + etichetta))
                {
                    var scadenza = SubtractBusinessDays(evento.Inizio, giorni);
                    // Reminders falling before the start day are dropped, comparing dates only;
                    // the hearing itself stays in the list.
                    if (!(scadenza < dallaData.Date))
                    {
                        var eventoAppunti = Resources.Labels.KN() + etichetta + Resources.Labels.p() + giorni + Resources.Labels.Kn() + evento.Inizio.ToString(Resources.Labels.aa()) + Resources.Labels.KO() + Resources.Labels.Ko() + evento.Descrizione;
                        result.Add(new CalendarEntry(BuildReminderId(evento.Id, etichetta), Resources.Labels.fQ() + titolo + Resources.Labels.fq() + evento.Inizio.ToString(Resources.Labels.aa()) + Resources.Labels.aE() + evento.Titolo, scadenza, false, Resources.Labels.j(), evento.Luogo, eventoAppunti, Resources.Labels.KK()));
                    }
                }
            }
        }

        // Core items are appended after all local entries without sorting; BuildCalendar orders
        // the combined list by start.
        result.AddRange(CaseScheduler.BuildDeadlines(fascicoli, dallaData, impostazioni));
        return result;
    }

    /// <summary>
    /// Numeri separati da virgola, punto e virgola o spazio, senza ripetizioni e al massimo cinque;
    /// null se il testo è vuoto. Con la conversione ogni valore è arrotondato a giorni interi meno nove ore.
    /// </summary>
    public static List<int>? ParseNumberList(string? testo, bool conversione)
    {
        // Input equal to the HR() label returns an empty list, which differs from the null
        // returned for blank input.
        if (testo == Resources.Labels.HR())
        {
            return new List<int>();
        }

        if (string.IsNullOrWhiteSpace(testo))
        {
            return null;
        }

        // Tokens that are not integers, including overflowing ones, are dropped without error.
        IEnumerable<int> numeri = from z in testo.Split(new char[3] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            where int.TryParse(z, out _)
            select int.Parse(z);
        if (conversione)
        {
            // Values are treated as minutes, rounded up to whole days of 1440 with a minimum of
            // one day, then 540 is taken off. For example, 100 gives 900, 1441 gives 2340, and 0
            // or any negative value gives 900.
            numeri = Enumerable.Select(numeri, (int z) => Math.Max(1, (z + 1439) / 1440) * 1440 - 540);
        }

        // Duplicates are removed after conversion, so inputs rounding to the same day collapse.
        // The first five distinct values are kept in input order.
        return numeri.Distinct().Take(5).ToList();
    }
}
