using System.Text;
using System.Text.RegularExpressions;

namespace Agenda;

/// <summary>
/// Ricerca del codice fiscale dell'operatore nel certificato scelto o nel token del portale.
/// </summary>
public static class FiscalCodeUtils
{
    private static readonly Regex FiscalCode = new("[A-Z]{6}[0-9]{2}[A-Z][0-9]{2}[A-Z][0-9]{3}[A-Z]", RegexOptions.IgnoreCase);
    private static readonly Regex Token = new("[A-Za-z0-9_-]+\\.([A-Za-z0-9_-]+)\\.[A-Za-z0-9_-]*");

    /// <summary>Il primo codice fiscale valido nel testo (ad esempio il soggetto di un certificato); vuoto se non c'è.</summary>
    public static string ExtractFiscalCode(string testo) =>
        FiscalCode.Matches(testo ?? "").Cast<Match>().Select(m => m.Value.ToUpperInvariant()).FirstOrDefault(IdentifierValidator.IsValidFiscalCode) ?? "";

    /// <summary>Il codice fiscale scritto nel contenuto di un token (base64url) della risposta; vuoto se non c'è.</summary>
    public static string DecodeTokenCode(string risposta)
    {
        foreach (Match token in Token.Matches(risposta ?? ""))
        {
            string contenuto = token.Groups[1].Value.Replace('-', '+').Replace('_', '/');
            try
            {
                string testo = Encoding.UTF8.GetString(Convert.FromBase64String(contenuto.PadRight(contenuto.Length + (4 - contenuto.Length % 4) % 4, '=')));
                string codice = ExtractFiscalCode(testo);
                if (codice != "") return codice;
            }
            catch (FormatException)
            {
            }
        }
        return "";
    }
}
