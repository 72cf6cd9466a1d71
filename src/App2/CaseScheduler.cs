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
    public static StudioDesk.Scadenze.ServizioApp GetService(string w)
    {
        string x = LocalStore.Cartella;
        if (service == null || service.Cartella != x || service.Utente != w.Trim())
        {
            service = new StudioDesk.Scadenze.ServizioApp(x, Sistema.Pct, w);
        }

        return service;
    }

    /// <summary>Il servizio corrente (null se non esiste o appartiene a un'altra cartella).</summary>
    public static StudioDesk.Scadenze.ServizioApp Attivo
    {
        get
        {
            if (service == null || !(service.Cartella == LocalStore.Cartella))
            {
                return null;
            }

            return service;
        }
    }

    /// <summary>Dati del fascicolo per il core: le udienze si ricavano dagli eventi del registro.</summary>
    public static StudioDesk.Scadenze.DatiFascicolo BuildCaseData(CaseFile w)
    {
        List<StudioDesk.Scadenze.UdienzaRegistro> x = new List<StudioDesk.Scadenze.UdienzaRegistro>();
        foreach (CaseEvent z in w.Eventi)
        {
            Match aa = CaseHearing.HearingPattern.Match(z.Descrizione);
            if (!aa.Success)
            {
                continue;
            }

            DateTime? ab = DateParser.ParseDay(aa.Groups[1].Value);
            if (!ab.HasValue)
            {
                continue;
            }

            DateTime ac = ab.GetValueOrDefault();
            TimeOnly? ad;
            if (!aa.Groups[2].Success)
            {
                ad = null;
            }
            else
            {
                ad = new TimeOnly(int.Parse(aa.Groups[2].Value), int.Parse(aa.Groups[3].Value));
            }

            string[] af = aa.Groups[5].Value.Split(Resources.Labels.Br(), 2, StringSplitOptions.None);
            x.Add(new StudioDesk.Scadenze.UdienzaRegistro(DateOnly.FromDateTime(ac), ad, z.Descrizione, EntryFormatter.a(af[0]), af.Length > 1 ? af[1].Trim() : Resources.Labels.j()));
        }

        return new StudioDesk.Scadenze.DatiFascicolo(Sistema.Pct, w.Corte, w.Registro, w.Numero, w.Anno, w.Parti, w.Depositato, x, null, null, Resources.Labels.j());
    }

    /// <summary>Riconcilia con il core le udienze dei fascicoli in consultazione; gli errori vengono solo registrati.</summary>
    public static void SyncHearings(IEnumerable<CaseFile> w, string x)
    {
        try
        {
            System.DateOnly ae = System.DateOnly.FromDateTime(System.DateTime.Today);
            GetService(x).AllineaUdienze(w.Select(BuildCaseData).ToList(), ae, Resources.Labels.eP());
        }
        catch (Exception y)
        {
            ErrorLog.A(Resources.Labels.Kb(), y, false);
        }
    }

    /// <summary>Identificatore stabile della voce d'agenda, ricavato dalla sua chiave.</summary>
    public static string BuildEntryId(StudioDesk.Scadenze.VoceAgenda w)
    {
        return Resources.Labels.KC() + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Resources.Labels.Kc() + w.Chiave))).ToLowerInvariant();
    }

    /// <summary>Titolo sintetico della voce d'agenda: udienza di riferimento, attività e parti della causa.</summary>
    public static string BuildEntryTitle(StudioDesk.Scadenze.VoceAgenda w, CaseFile x, CalendarSettings y)
    {
        System.DateOnly k = default(System.DateOnly);
        string aa;
        if (w.DaRivedere)
        {
            aa = Resources.Labels.KD();
        }
        else
        {
            aa = Resources.Labels.j();
        }

        string ab;
        string ac;
        string ad;
        System.Nullable<System.DateOnly> af = w.Udienza;
        if (af.HasValue)
        {
            k = af.GetValueOrDefault();
            CalendarEntry ag = Enumerable.FirstOrDefault(EntryFormatter.A(new CaseFile[1] { x }, k.ToDateTime(TimeOnly.MinValue), y.TitoloEvento, y.SigleCorti), (CalendarEntry l) => DateOnly.FromDateTime(l.Inizio) == k);
            if (ag != null)
            {
                return aa + Resources.Labels.fQ() + w.NomeBreve + Resources.Labels.fq() + k.ToString(Resources.Labels.aa()) + Resources.Labels.aE() + ag.Titolo;
            }
        }

        string[] ah = x.Parti.Split(Resources.Labels.Kd(), 2, StringSplitOptions.None);
        ab = ((x.Proponente != Resources.Labels.j()) ? x.Proponente : ah[0]);
        if (!(x.Resistente != Resources.Labels.j()))
        {
            ac = ah.ElementAtOrDefault(1) ?? Resources.Labels.j();
        }
        else
        {
            ac = x.Resistente;
        }

        Dictionary<string, string> ai = new Dictionary<string, string>
        {
            [Resources.Labels.KE()] = Resources.Labels.j(),
            [Resources.Labels.Ke()] = EntryFormatter.A(x.Corte, y.SigleCorti),
            [Resources.Labels.KF()] = Resources.Labels.j(),
            [Resources.Labels.Kf()] = EntryFormatter.A(ab),
            [Resources.Labels.KG()] = EntryFormatter.A(ac),
            [Resources.Labels.Kg()] = w.NomeBreve,
            [Resources.Labels.KH()] = x.Rg,
            [Resources.Labels.Kh()] = w.Attivita,
            [Resources.Labels.KI()] = x.Corte
        };
        ad = Regex.Replace(EntryFormatter.A(y.TitoloEvento, ai), Resources.Labels.Ki(), Resources.Labels.j()).Trim();
        return aa + Resources.Labels.fQ() + ((!af.HasValue) ? Resources.Labels.KJ() : w.NomeBreve + Resources.Labels.fq() + af.GetValueOrDefault().ToString(Resources.Labels.aa()) + Resources.Labels.aE()) + ad;
    }

    /// <summary>Le voci d'agenda del core per i fascicoli in consultazione, dalla data indicata in poi.</summary>
    public static List<CalendarEntry> BuildDeadlines(IEnumerable<CaseFile> w, System.DateTime x, CalendarSettings y)
    {
        List<CalendarEntry> z = new List<CalendarEntry>();
        StudioDesk.Scadenze.ServizioApp aa = Attivo;
        if (aa == null)
        {
            return z;
        }

        Dictionary<string, CaseFile> ab = (from m in w
            group m by m.Chiave).ToDictionary((IGrouping<string, CaseFile> m) => m.Key, (IGrouping<string, CaseFile> m) => m.First());
        foreach (StudioDesk.Scadenze.VoceAgenda ad in aa.Voci())
        {
            if (!ab.TryGetValue(ad.ChiaveFascicolo, out var ae) || ad.Data < System.DateOnly.FromDateTime(x))
            {
                continue;
            }

            string af = ad.Descrizione + Resources.Labels.aQ() + ae.Corte + Resources.Labels.aP() + ae.Rg + Resources.Labels.aP() + ae.Parti + Resources.Labels.Kj();
            z.Add(new CalendarEntry(BuildEntryId(ad), BuildEntryTitle(ad, ae, y), ad.Data.ToDateTime(TimeOnly.MinValue), false, Resources.Labels.j(), ae.Corte, af, Resources.Labels.KK()));
        }

        return z;
    }

    /// <summary>Le chiavi (udienza e codice) delle voci d'agenda del core legate a un'udienza.</summary>
    public static HashSet<string> CollectHearingKeys(IEnumerable<CaseFile> w)
    {
        HashSet<string> x = new HashSet<string>();
        StudioDesk.Scadenze.ServizioApp y = Attivo;
        if (y == null)
        {
            return x;
        }

        Dictionary<string, CaseFile> z = (from m in w
            group m by m.Chiave).ToDictionary((IGrouping<string, CaseFile> m) => m.Key, (IGrouping<string, CaseFile> m) => m.First());
        foreach (StudioDesk.Scadenze.VoceAgenda ab in y.Voci())
        {
            System.Nullable<System.DateOnly> aa = ab.Udienza;
            if (aa.HasValue && z.TryGetValue(ab.ChiaveFascicolo, out var ad))
            {
                System.DateOnly ac = aa.GetValueOrDefault();
                x.Add(EntryFormatter.A(ad, ac.ToDateTime(ab.OraUdienza ?? TimeOnly.MinValue)) + Resources.Labels.hX() + ab.Codice);
            }
        }

        return x;
    }
}
