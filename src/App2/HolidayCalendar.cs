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
    public static DateTime EasterSunday(int w)
    {
        int x = w % 19;
        int y = w / 100;
        int ak = w % 100;
        int z = y / 4;
        int aa = y % 4;
        int ab = (y + 8) / 25;
        int ac = (y - ab + 1) / 3;
        int ad = (19 * x + y - z - ac + 15) % 30;
        int ae = ak / 4;
        int af = ak % 4;
        int ag = (32 + 2 * aa + 2 * ae - ad - af) % 7;
        int ah = (x + 11 * ad + 22 * ag) / 451;
        int ai = (ad + ag - 7 * ah + 114) / 31;
        int aj = (ad + ag - 7 * ah + 114) % 31 + 1;
        return new DateTime(w, ai, aj);
    }

    /// <summary>Sabato, domenica e festività nazionali italiane, compreso il lunedì dopo Pasqua.</summary>
    public static bool IsHoliday(DateTime w)
    {
        DayOfWeek x = w.DayOfWeek;
        if (x == DayOfWeek.Sunday || x == DayOfWeek.Saturday)
        {
            return true;
        }

        System.DateTime ac = w.Date;
        System.DateTime z = EasterSunday(w.Year);
        if (ac == z.AddDays(1d))
        {
            return true;
        }

        int aa = w.Month;
        int ab = w.Day;
        switch (aa)
        {
            case 1:
                return ab == 1 || ab == 6;
            case 4:
                return ab == 25;
            case 5:
            case 11:
                return ab == 1;
            case 6:
                return ab == 2;
            case 8:
                return ab == 15;
            case 12:
                return ab == 8 || ab == 25 || ab == 26;
            default:
                return false;
        }
    }

    /// <summary>
    /// Conta a ritroso i giorni indicati senza contare quelli di agosto, poi arretra di un altro giorno
    /// e fino al primo giorno non festivo.
    /// </summary>
    public static DateTime SubtractBusinessDays(DateTime w, int x)
    {
        System.DateTime y = w.Date;
        int z = 0;
        while (z < x)
        {
            y = y.AddDays(-1d);
            if (y.Month != 8)
            {
                z++;
            }
        }

        y = y.AddDays(-1d);
        for (; IsHoliday(y); y = y.AddDays(-1d))
        {
        }

        return y;
    }

    /// <summary>Identificativo stabile del promemoria di un termine di deposito.</summary>
    private static string BuildReminderId(string idEvento, string etichetta)
    {
        return Resources.Labels.KC() + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(idEvento + Resources.Labels.hX() + etichetta))).ToLowerInvariant();
    }

    /// <summary>
    /// Gli eventi del calendario: udienze dei fascicoli, promemoria dei termini di deposito
    /// e voci d'agenda del core.
    /// </summary>
    public static List<CalendarEntry> BuildReminders(IEnumerable<CaseFile> fascicoli, System.DateTime dallaData, CalendarSettings impostazioni)
    {
        System.Collections.Generic.List<CalendarEntry> result = new System.Collections.Generic.List<CalendarEntry>();
        System.Collections.Generic.HashSet<string> collection = CaseScheduler.CollectHearingKeys(fascicoli);
        foreach (var evento in EntryFormatter.A(fascicoli, dallaData, impostazioni.TitoloEvento, impostazioni.SigleCorti))
        {
            var item = evento with { ConOra = evento.ConOra && impostazioni.EventoConOrario };
            result.Add(item);
            if (!impostazioni.TerminiDeposito || evento.Esito != Resources.Labels.j() || (evento.Tipo == Resources.Labels.Kk() && !impostazioni.TerminiSospensiva))
            {
                continue;
            }

            var termini = new[]
            {
                (Etichetta: Resources.Labels.KL(), Giorni: FirstReminderDays, Titolo: Resources.Labels.Kl()),
                (Etichetta: Resources.Labels.KM(), Giorni: SecondReminderDays, Titolo: Resources.Labels.Km())
            };
            foreach (var item2 in termini)
            {
                var etichetta = item2.Etichetta;
                var giorni = item2.Giorni;
                string titolo = item2.Titolo;
                if (!collection.Contains(evento.Id + Resources.Labels.hX() + etichetta))
                {
                    var dateTime = SubtractBusinessDays(evento.Inizio, giorni);
                    if (!(dateTime < dallaData.Date))
                    {
                        var eventoAppunti = Resources.Labels.KN() + etichetta + Resources.Labels.p() + giorni + Resources.Labels.Kn() + evento.Inizio.ToString(Resources.Labels.aa()) + Resources.Labels.KO() + Resources.Labels.Ko() + evento.Descrizione;
                        result.Add(new CalendarEntry(BuildReminderId(evento.Id, etichetta), Resources.Labels.fQ() + titolo + Resources.Labels.fq() + evento.Inizio.ToString(Resources.Labels.aa()) + Resources.Labels.aE() + evento.Titolo, dateTime, false, Resources.Labels.j(), evento.Luogo, eventoAppunti, Resources.Labels.KK()));
                    }
                }
            }
        }

        result.AddRange(CaseScheduler.BuildDeadlines(fascicoli, dallaData, impostazioni));
        return result;
    }

    /// <summary>
    /// Numeri separati da virgola, punto e virgola o spazio, senza ripetizioni e al massimo cinque;
    /// null se il testo è vuoto. Con la conversione ogni valore è arrotondato a giorni interi meno nove ore.
    /// </summary>
    public static List<int>? ParseNumberList(string? w, bool x)
    {
        if (w == Resources.Labels.HR())
        {
            return new List<int>();
        }

        if (string.IsNullOrWhiteSpace(w))
        {
            return null;
        }

        IEnumerable<int> y = from z in w.Split(new char[3] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            where int.TryParse(z, out _)
            select int.Parse(z);
        if (x)
        {
            y = Enumerable.Select(y, (int z) => Math.Max(1, (z + 1439) / 1440) * 1440 - 540);
        }

        return y.Distinct().Take(5).ToList();
    }
}
