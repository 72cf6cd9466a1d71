namespace Agenda;

/// <summary>
/// Gli utenti elencati nella pagina del portale: ogni riga di tabella del testo della pagina (celle
/// separate da tabulazione) dà un nome, il suo ruolo e la riga intera.
/// </summary>
public static class NameMatcher
{
    public static List<(string nome, string ruolo, string raw)> ParseNamePairs(string testoPagina) =>
        (testoPagina ?? "").Split('\n')
            .Select(riga => riga.Trim())
            .Where(riga => riga.Contains('\t'))
            .Select(riga => riga.Split('\t').Select(cella => cella.Trim()).Where(cella => cella != "").ToArray())
            .Where(celle => celle.Length > 0)
            .Select(celle => (celle[0], celle.Length > 1 ? celle[1] : "", string.Join("\t", celle)))
            .ToList();

    /// <summary>
    /// La riga il cui nome ha le stesse parole del nome cercato, in qualsiasi ordine e senza badare
    /// alle maiuscole (COGNOME NOME e Nome Cognome coincidono); vuoti se non c'è.
    /// </summary>
    public static (string nome, string ruolo) FindMatchingUser(string nome, IEnumerable<(string nome, string ruolo, string raw)> coppie)
    {
        var cercate = Parole(nome);
        foreach (var coppia in coppie)
            if (cercate.Count > 0 && Parole(coppia.nome).SetEquals(cercate)) return (coppia.nome, coppia.ruolo);
        return ("", "");
    }

    private static HashSet<string> Parole(string testo) =>
        new((testo ?? "").ToUpperInvariant().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>
/// Confronto fra il codice fiscale della licenza e quello dell'utente collegato al portale.
/// </summary>
public static class CodeComparer
{
    /// <summary>
    /// Abilitato solo se il codice trovato è confermato e coincide con quello atteso (spazi e
    /// maiuscole non contano); il testo è il codice trovato, da mostrare quando non coincide.
    /// </summary>
    public static (bool, string) CompareCodes(string atteso, string trovato, bool confermato) =>
        (confermato && IdentifierValidator.Normalize(trovato) != "" && IdentifierValidator.Normalize(trovato) == IdentifierValidator.Normalize(atteso), trovato ?? "");
}
