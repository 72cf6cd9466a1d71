using Resources2;

namespace App.Resources;

/// <summary>
/// Confronto tra lo snapshot precedente e quello attuale di un polling: stato cambiato,
/// processo scaduto ed eventi nuovi.
/// </summary>
public static class CaseDiffer
{
    /// <summary>
    /// Produce le novità del polling confrontando il pattern <paramref name="attesi"/> con lo
    /// <paramref name="attuale"/>. Sono segnalati i processi nuovi, quelli con stato cambiato o
    /// eventi nuovi e quelli non più presenti.
    /// </summary>
    public static List<CourtItem> Diff(IEnumerable<CaseFile> attesi, IEnumerable<CaseFile> attuale)
    {
        // With duplicate keys only the first case counts, and the rest are ignored.
        Dictionary<string, CaseFile> vecchi = attesi.GroupBy(p => p.Chiave).ToDictionary(g => g.Key, g => g.First());
        List<CourtItem> novita = [];
        foreach (CaseFile nuovo in attuale)
        {
            // Remove rather than lookup, so whatever stays in vecchi is a case missing from the
            // current snapshot. A repeated key in attuale finds nothing the second time and is
            // reported as new.
            if (!vecchi.Remove(nuovo.Chiave, out CaseFile? vecchio))
            {
                novita.Add(new CourtItem(nuovo, Texts.Lr(), new List<string> { Texts.ct() + nuovo.Stato }));
                continue;
            }
            List<string> testi = [];
            if (vecchio.Stato != nuovo.Stato)
            {
                testi.Add(string.Concat(Texts.LS(), vecchio.Stato, Texts.Ls(), nuovo.Stato, Texts.Bz()));
            }

            // Events are matched by key only. Events that have disappeared produce no text.
            HashSet<string> giaVisti = vecchio.Eventi.Select(e => e.Chiave).ToHashSet();
            testi.AddRange(nuovo.Eventi.Where(e => !giaVisti.Contains(e.Chiave)).Select(e => e.Data + Texts.ff() + e.Descrizione));
            if (testi.Count > 0)
            {
                novita.Add(new CourtItem(nuovo, Texts.LT(), testi));
            }
        }
        // Chiave presente in attesi e assente dall'attuale.
        novita.AddRange(vecchi.Values.Select(p => new CourtItem(p, Texts.pq(), new List<string>())));
        return novita;
    }

    /// <summary>
    /// A partire dallo snapshot precedente (sola lettura) imposta, su <paramref name="attuale"/>,
    /// la PrimaVista di ogni evento e l'UltimaNovita e l'Aggiornato di ogni processo. Per i
    /// processi contenuti in <paramref name="visti"/> gli eventi sconosciuti e il cambio di stato
    /// non sono considerati novità.
    /// </summary>
    public static void UpdateNews(IEnumerable<CaseFile> attesi, IEnumerable<CaseFile> attuale,
        ISet<string> visti)
    {
        Dictionary<string, CaseFile> vecchi = attesi.GroupBy(p => p.Chiave).ToDictionary(g => g.Key, g => g.First());
        // One timestamp for the whole pass, so every updated case and new event shares it.
        string ora = DateTime.Now.ToString(Texts.EW());
        foreach (CaseFile nuovo in attuale)
        {
            // vecchio stays null for a case absent from the previous snapshot.
            vecchi.TryGetValue(nuovo.Chiave, out CaseFile? vecchio);
            bool primaVista = visti.Contains(nuovo.Chiave);
            Dictionary<string, string> precedente = vecchio == null
                ? new Dictionary<string, string>()
                : vecchio.Eventi.GroupBy(e => e.Chiave).ToDictionary(g => g.Key, g => g.First().PrimaVista);
            // A known case starts from its previous latest news. A new case listed in visti starts
            // empty, and any other new case starts at now.
            string massimo = vecchio != null ? vecchio.UltimaNovita ?? Texts.E() : primaVista ? Texts.E() : ora;
            foreach (CaseEvent evento in nuovo.Eventi)
            {
                // An event keeps its first-seen time from the previous snapshot. An unknown event
                // gets now only on a known case not in visti, and is empty otherwise.
                evento.PrimaVista = precedente.TryGetValue(evento.Chiave, out string? vedutoIl)
                    ? vedutoIl
                    : vecchio != null && !primaVista ? ora : Texts.E();
                // Ordinal comparison is chronological only if the timestamp format sorts lexically
                // in time order. Empty values never raise the maximum.
                if (!string.IsNullOrEmpty(evento.PrimaVista) && string.CompareOrdinal(evento.PrimaVista, massimo) > 0)
                {
                    massimo = evento.PrimaVista;
                }
            }
            // Un cambio di stato è una novità del processo anche senza eventi nuovi.
            if (vecchio != null && vecchio.Stato != nuovo.Stato && !primaVista)
            {
                massimo = ora;
            }
            nuovo.UltimaNovita = massimo;
            nuovo.Aggiornato = ora;
        }
    }

    /// <summary>
    /// Corpo (senza oggetto) del report mail delle novità: intestazione, numero di novità e, per
    /// ciascuna, la riga del fascicolo seguita dai dettagli di cambiamento.
    /// </summary>
    public static string BuildReport(List<CourtItem> novita, int letti, IEnumerable<string> intestazione)
    {
        List<string> testo = [$"{Texts.Lt()}{DateTime.Now.ToString(Texts.Eh())}", $"{Texts.LU()}{letti}"];
        testo.AddRange(intestazione.Select(i => Texts.pR() + i));
        testo.Add(Texts.E());
        // An empty list still yields the header plus a no-news line.
        if (novita.Count == 0)
        {
            testo.Add(Texts.Lu());
        }
        else
        {
            testo.Add($"{Texts.LV()}{novita.Count}");
            foreach (CourtItem n in novita)
            {
                testo.Add(Texts.E());
                testo.Add($"{Texts.EI()}{n.Tipo}{Texts.fW()}{n.Fascicolo.Corte}{Texts.BT()}{n.Fascicolo.Rg}{Texts.BT()}{n.Fascicolo.Parti}");
                testo.AddRange(n.Dettaglio.Select(d => Texts.pr() + d));
            }
        }
        return string.Join(Texts.k(), testo);
    }
}
