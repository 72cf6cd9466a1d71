using System.Globalization;
using System.Text.RegularExpressions;

namespace PttConsultazione.Core.Models;

/// <summary>
/// Date e nomi di corte come li scrive il portale.
/// </summary>
public static class DateParser
{
    private static readonly string[] Formati = { "dd/MM/yyyy", "d/M/yyyy" };

    /// <summary>
    /// Il giorno di un testo data: gg/mm/aaaa come lo scrive il portale, altrimenti una data nel
    /// formato locale; null se vuoto o non valido.
    /// </summary>
    public static DateTime? ParseDay(string testo) =>
        DateTime.TryParseExact(testo?.Trim(), Formati, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime giorno)
        || DateTime.TryParse(testo?.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out giorno)
            ? giorno.Date : null;

    private static readonly (Regex Nome, string Sigla)[] Sigle =
    {
        (new Regex(@"^corte di giustizia tributaria di primo grado\b", RegexOptions.IgnoreCase), "CGT I"),
        (new Regex(@"^corte di giustizia tributaria di secondo grado\b", RegexOptions.IgnoreCase), "CGT II"),
        (new Regex(@"^commissione tributaria provinciale\b", RegexOptions.IgnoreCase), "CTP"),
        (new Regex(@"^commissione tributaria regionale\b", RegexOptions.IgnoreCase), "CTR"),
    };

    /// <summary>
    /// Il nome breve di una corte: la sigla al posto della denominazione e il luogo senza
    /// preposizione ("Corte di giustizia tributaria di primo grado di Firenze" dà "CGT I Firenze").
    /// Un nome che non ha sigla resta com'è.
    /// </summary>
    public static string CorteBreve(string corte)
    {
        string nome = Regex.Replace(corte ?? "", @"\s+", " ").Trim();
        foreach (var (modello, sigla) in Sigle)
        {
            Match m = modello.Match(nome);
            if (m.Success)
            {
                string luogo = Regex.Replace(nome.Substring(m.Length).Trim(), @"^(di|della|dello|del|dell'|d')\s*", "", RegexOptions.IgnoreCase);
                return (sigla + " " + luogo).Trim();
            }
        }
        return nome;
    }
}
