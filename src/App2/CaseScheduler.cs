/*
 * Bridges the consultation's case files and the StudioDesk.Scadenze core. It turns each case's
 * register events into hearing records, hands them to a cached ServizioApp for reconciliation, and
 * reads back the core's agenda items as calendar entries or as keys. The single static service is
 * shared by every method: GetService (reached through SyncHearings) creates it, while Attivo,
 * BuildDeadlines and CollectHearingKeys only read it. Until a sync has run for the current working
 * folder, those readers see null and return empty results. HolidayCalendar.BuildReminders calls
 * both readers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using StudioDesk.Scadenze;

namespace App2;

/// <summary>
/// Integrazione con il core scadenze: riconcilia le udienze dei fascicoli in consultazione
/// e ne ricava le voci d'agenda per il calendario.
/// </summary>
public static class CaseScheduler
{
    /// <summary>Il servizio legato alla cartella di lavoro corrente (ricreato se la cartella o l'utente cambiano).</summary>
    private static StudioDesk.Scadenze.ServizioApp service;

    /// <summary>Il servizio legato alla cartella corrente e all'utente indicato.</summary>
    public static StudioDesk.Scadenze.ServizioApp GetService(string utente)
    {
        // A new service is built whenever none exists, the working folder has changed or the
        // trimmed user differs; otherwise the same instance is reused and its state carries across
        // calls.
        string cartella = LocalStore.Cartella;
        if (service == null || service.Cartella != cartella || service.Utente != utente.Trim())
        {
            service = new StudioDesk.Scadenze.ServizioApp(cartella, Sistema.Pct, utente);
        }

        return service;
    }

    /// <summary>Il servizio corrente (null se non esiste o appartiene a un'altra cartella).</summary>
    public static StudioDesk.Scadenze.ServizioApp Attivo
    {
        get
        {
            // Unlike GetService, this never creates a service and ignores the user: it only hides
            // a service bound to a different folder, so readers never see data from another
            // folder.
            if (service == null || !(service.Cartella == LocalStore.Cartella))
            {
                return null;
            }

            return service;
        }
    }

    /// <summary>Dati del fascicolo per il core: le udienze si ricavano dagli eventi del registro.</summary>
    public static StudioDesk.Scadenze.DatiFascicolo BuildCaseData(CaseFile fascicolo)
    {
        List<StudioDesk.Scadenze.UdienzaRegistro> udienze = new List<StudioDesk.Scadenze.UdienzaRegistro>();
        foreach (CaseEvent evento in fascicolo.Eventi)
        {
            // Events whose description does not match the hearing pattern, or whose day group does
            // not parse, are skipped silently, so a case with no recognisable hearings yields an
            // empty hearing list rather than an error.
            Match corrispondenza = CaseHearing.HearingPattern.Match(evento.Descrizione);
            if (!corrispondenza.Success)
            {
                continue;
            }

            DateTime? giorno = DateParser.ParseDay(corrispondenza.Groups[1].Value);
            if (!giorno.HasValue)
            {
                continue;
            }

            DateTime data = giorno.GetValueOrDefault();
            TimeOnly? ora;
            if (!corrispondenza.Groups[2].Success)
            {
                ora = null;
            }
            else
            {
                // Without group 2 the hearing has no time. Otherwise group 3 is parsed as minutes;
                // TimeOnly throws for an hour outside 0–23 or a minute outside 0–59, and that
                // exception escapes to the caller.
                ora = new TimeOnly(int.Parse(corrispondenza.Groups[2].Value), int.Parse(corrispondenza.Groups[3].Value));
            }

            // Group 5 is split at the first Br() only, so later Br() sequences stay inside the
            // second part. The first part goes through EntryFormatter.a, and the second is
            // trimmed, falling back to the j() label when no separator is present.
            string[] parti = corrispondenza.Groups[5].Value.Split(Resources.Labels.Br(), 2, StringSplitOptions.None);
            udienze.Add(new StudioDesk.Scadenze.UdienzaRegistro(DateOnly.FromDateTime(data), ora, evento.Descrizione, EntryFormatter.a(parti[0]), parti.Length > 1 ? parti[1].Trim() : Resources.Labels.j()));
        }

        return new StudioDesk.Scadenze.DatiFascicolo(Sistema.Pct, fascicolo.Corte, fascicolo.Registro, fascicolo.Numero, fascicolo.Anno, fascicolo.Parti, fascicolo.Depositato, udienze, null, null, Resources.Labels.j());
    }

    /// <summary>Riconcilia con il core le udienze dei fascicoli in consultazione; gli errori vengono solo registrati.</summary>
    public static void SyncHearings(IEnumerable<CaseFile> fascicoli, string utente)
    {
        try
        {
            System.DateOnly oggi = System.DateOnly.FromDateTime(System.DateTime.Today);
            // ToList builds every case's data before the core is called, so a failure in any case
            // aborts the whole reconciliation and nothing is sent. The exception is then handed to
            // ErrorLog.A instead of propagating.
            GetService(utente).AllineaUdienze(fascicoli.Select(BuildCaseData).ToList(), oggi, Resources.Labels.eP());
        }
        catch (Exception ex)
        {
            ErrorLog.A(Resources.Labels.Kb(), ex, false);
        }
    }

    /// <summary>Identificatore stabile della voce d'agenda, ricavato dalla sua chiave.</summary>
    public static string BuildEntryId(StudioDesk.Scadenze.VoceAgenda voce)
    {
        // SHA-1 over the Kc() prefix plus the item key, written in lowercase hex after the KC()
        // prefix. The same key always yields the same id, so repeated exports keep each item's
        // identifier. HolidayCalendar.BuildReminderId uses the same KC() prefix but hashes
        // different input.
        return Resources.Labels.KC() + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Resources.Labels.Kc() + voce.Chiave))).ToLowerInvariant();
    }

    /// <summary>Titolo sintetico della voce d'agenda: udienza di riferimento, attività e parti della causa.</summary>
    public static string BuildEntryTitle(StudioDesk.Scadenze.VoceAgenda voce, CaseFile fascicolo, CalendarSettings impostazioni)
    {
        System.DateOnly giornoUdienza = default(System.DateOnly);
        string prefisso;
        if (voce.DaRivedere)
        {
            prefisso = Resources.Labels.KD();
        }
        else
        {
            prefisso = Resources.Labels.j();
        }

        string ricorrente;
        string resistente;
        string titolo;
        System.Nullable<System.DateOnly> udienza = voce.Udienza;
        if (udienza.HasValue)
        {
            giornoUdienza = udienza.GetValueOrDefault();
            // The hearing's own calendar entry is regenerated by EntryFormatter.A starting from
            // that day, and the first entry falling on the same day lends its title. When none is
            // found, the title is assembled from the template below instead.
            CalendarEntry evento = Enumerable.FirstOrDefault(EntryFormatter.A(new CaseFile[1] { fascicolo }, giornoUdienza.ToDateTime(TimeOnly.MinValue), impostazioni.TitoloEvento, impostazioni.SigleCorti), (CalendarEntry l) => DateOnly.FromDateTime(l.Inizio) == giornoUdienza);
            if (evento != null)
            {
                return prefisso + Resources.Labels.fQ() + voce.NomeBreve + Resources.Labels.fq() + giornoUdienza.ToString(Resources.Labels.aa()) + Resources.Labels.aE() + evento.Titolo;
            }
        }

        string[] parti = fascicolo.Parti.Split(Resources.Labels.Kd(), 2, StringSplitOptions.None);
        // The proposer and respondent fields win when they differ from the j() label. Otherwise
        // the parties text is split at the first Kd(): the first half gives the proposer and the
        // second, if any, the respondent.
        ricorrente = ((fascicolo.Proponente != Resources.Labels.j()) ? fascicolo.Proponente : parti[0]);
        if (!(fascicolo.Resistente != Resources.Labels.j()))
        {
            resistente = parti.ElementAtOrDefault(1) ?? Resources.Labels.j();
        }
        else
        {
            resistente = fascicolo.Resistente;
        }

        Dictionary<string, string> valori = new Dictionary<string, string>
        {
            [Resources.Labels.KE()] = Resources.Labels.j(),
            [Resources.Labels.Ke()] = EntryFormatter.A(fascicolo.Corte, impostazioni.SigleCorti),
            [Resources.Labels.KF()] = Resources.Labels.j(),
            [Resources.Labels.Kf()] = EntryFormatter.A(ricorrente),
            [Resources.Labels.KG()] = EntryFormatter.A(resistente),
            [Resources.Labels.Kg()] = voce.NomeBreve,
            [Resources.Labels.KH()] = fascicolo.Rg,
            [Resources.Labels.Kh()] = voce.Attivita,
            [Resources.Labels.KI()] = fascicolo.Corte
        };
        // The template is filled from the dictionary, then every match of the Ki() pattern is
        // removed and the ends are trimmed.
        titolo = Regex.Replace(EntryFormatter.A(impostazioni.TitoloEvento, valori), Resources.Labels.Ki(), Resources.Labels.j()).Trim();
        // Result shape: the prefix and fQ(), then either KJ() when the item has no hearing or the
        // short name, fq(), the hearing day and aE(), and finally the template title.
        return prefisso + Resources.Labels.fQ() + ((!udienza.HasValue) ? Resources.Labels.KJ() : voce.NomeBreve + Resources.Labels.fq() + udienza.GetValueOrDefault().ToString(Resources.Labels.aa()) + Resources.Labels.aE()) + titolo;
    }

    /// <summary>Le voci d'agenda del core per i fascicoli in consultazione, dalla data indicata in poi.</summary>
    public static List<CalendarEntry> BuildDeadlines(IEnumerable<CaseFile> fascicoli, System.DateTime dallaData, CalendarSettings impostazioni)
    {
        List<CalendarEntry> eventi = new List<CalendarEntry>();
        StudioDesk.Scadenze.ServizioApp servizio = Attivo;
        if (servizio == null)
        {
            return eventi;
        }

        // Cases are grouped by key and only the first of each group is kept, so duplicate keys in
        // the input do not make ToDictionary throw.
        Dictionary<string, CaseFile> fascicoliPerChiave = (from m in fascicoli
            group m by m.Chiave).ToDictionary((IGrouping<string, CaseFile> m) => m.Key, (IGrouping<string, CaseFile> m) => m.First());
        foreach (StudioDesk.Scadenze.VoceAgenda voce in servizio.Voci())
        {
            // Items of cases not in the current view, or dated before the start day, are dropped.
            if (!fascicoliPerChiave.TryGetValue(voce.ChiaveFascicolo, out var fascicolo) || voce.Data < System.DateOnly.FromDateTime(dallaData))
            {
                continue;
            }

            string descrizione = voce.Descrizione + Resources.Labels.aQ() + fascicolo.Corte + Resources.Labels.aP() + fascicolo.Rg + Resources.Labels.aP() + fascicolo.Parti + Resources.Labels.Kj();
            // Core items are always all-day, take the court as their place and use the same KK()
            // type as the filing reminders built in HolidayCalendar.
            eventi.Add(new CalendarEntry(BuildEntryId(voce), BuildEntryTitle(voce, fascicolo, impostazioni), voce.Data.ToDateTime(TimeOnly.MinValue), false, Resources.Labels.j(), fascicolo.Corte, descrizione, Resources.Labels.KK()));
        }

        return eventi;
    }

    /// <summary>Le chiavi (udienza e codice) delle voci d'agenda del core legate a un'udienza.</summary>
    public static HashSet<string> CollectHearingKeys(IEnumerable<CaseFile> fascicoli)
    {
        HashSet<string> chiavi = new HashSet<string>();
        StudioDesk.Scadenze.ServizioApp servizio = Attivo;
        if (servizio == null)
        {
            return chiavi;
        }

        Dictionary<string, CaseFile> fascicoliPerChiave = (from m in fascicoli
            group m by m.Chiave).ToDictionary((IGrouping<string, CaseFile> m) => m.Key, (IGrouping<string, CaseFile> m) => m.First());
        foreach (StudioDesk.Scadenze.VoceAgenda voce in servizio.Voci())
        {
            System.Nullable<System.DateOnly> udienza = voce.Udienza;
            if (udienza.HasValue && fascicoliPerChiave.TryGetValue(voce.ChiaveFascicolo, out var fascicolo))
            {
                System.DateOnly giornoUdienza = udienza.GetValueOrDefault();
                // Only items tied to a hearing contribute. The key joins the formatted case and
                // hearing moment (midnight when no time is stored) with the item code through
                // hX(). BuildReminders tests its own entry id joined with a reminder label the
                // same way, so a matching core item suppresses that local reminder.
                chiavi.Add(EntryFormatter.A(fascicolo, giornoUdienza.ToDateTime(voce.OraUdienza ?? TimeOnly.MinValue)) + Resources.Labels.hX() + voce.Codice);
            }
        }

        return chiavi;
    }
}
