namespace Agenda;

/// <summary>
/// Normalizzazione e verifica del codice fiscale e della partita IVA.
/// </summary>
public static class IdentifierValidator
{
    // cifre: indice è la cifra; lettere da A in avanti su 0..25
    static readonly int[] Pari = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

    /// <summary>
    /// Rimuove gli spazi e passa in maiuscolo.
    /// </summary>
    public static string Normalize(string? cf) =>
        (cf ?? "").Trim().ToUpperInvariant().Replace(" ", "");

    /// <summary>Vero se supera la verifica dei 16 caratteri e del carattere di controllo.</summary>
    public static bool IsValidFiscalCode(string? cf)
    {
        // Normalize drops all spaces and upper-cases, so lower-case or spaced input such as "rss
        // mra ..." can still pass.
        string s = Normalize(cf);
        if (s.Length != 16 || !System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Z]{3}[A-Z]{3}[0-9]{2}[A-Z][0-9]{2}[A-Z][0-9]{3}[A-Z]$"))
            return false;
        int somma = 0;
        // Only the first fifteen characters feed the sum; the sixteenth is the check letter it is
        // compared against.
        for (int i = 0; i < 15; i++)
        {
            char c = s[i];
            // Digits and letters share one index space 0..25: '7' and 'H' both give 7.
            int v = char.IsDigit(c) ? c - '0' : c - 'A';
            // Even indices (odd positions counting from one) go through the Pari table, the others
            // add their value directly.
            somma += (i % 2 == 0) ? Pari[v] : v;
        }
        return s[15] == (char)('A' + somma % 26);
    }

    /// <summary>
    /// Verifica di una partita IVA: undici cifre, l'ultima coerente con la cifra di controllo.
    /// </summary>
    public static bool IsValidVatNumber(string? piva)
    {
        string s = (piva ?? "").Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9]{11}$")) return false;
        int somma = 0;
        for (int i = 0; i < 10; i++)
        {
            int v = s[i] - '0';
            // Digits at odd indices are doubled and reduced by 9 when over 9: 7 gives 14, then 5.
            if (i % 2 == 1) { v *= 2; if (v > 9) v -= 9; }
            somma += v;
        }
        // The outer modulo maps a sum ending in 0 to check digit 0 rather than 10.
        return ((10 - somma % 10) % 10) == (s[10] - '0');
    }
}
