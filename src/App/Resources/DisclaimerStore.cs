/*
 * Records that the user accepted a given disclaimer text, and later checks whether that acceptance
 * still matches the text. The acceptance is kept as a fingerprint of the normalized text, saved
 * through JsonStorage. Each acceptance also appends a line to a plain log in the same folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Texts = Resources2.Texts;

namespace App.Resources;

public static class DisclaimerStore
{
    private const string DisclaimerFileName = "informativa-ricerca-fascicolo.json";
    /// <summary>
    /// Two regex replacements, trimming and upper-casing make texts that differ only in what those
    /// steps remove hash alike. The SHA-256 digest comes back as 64 uppercase hex characters.
    /// </summary>
    public static string ComputeFingerprint(string text)
    {
        string normalized = Regex.Replace(
            Regex.Replace(text, Texts.Lh(), Texts.E()), Texts.gW(), Texts.bA()).Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(normalized)));
    }
    public sealed class DisclaimerRecord
    {
        public string Impronta { get; set; } = Texts.E();
        public string AccettataIl { get; set; } = Texts.E();
        public string CodiceFiscale { get; set; } = Texts.E();
        public string Testo { get; set; } = Texts.E();
    }
    public static DisclaimerRecord? LoadAcceptance() => JsonStorage.Load<DisclaimerRecord?>(Texts.LI(), null);
    public static bool IsAccepted(string text)
    {
        var record = LoadAcceptance();
        // With no stored record this gives false, and so does any change to the text that survives
        // normalization.
        return record != null && record.Impronta == ComputeFingerprint(text);
    }
    public static void RecordAcceptance(string text, string fiscalCode)
    {
        var record = new DisclaimerRecord
        {
            Impronta = ComputeFingerprint(text),
            AccettataIl = DateTime.Now.ToString(Texts.EW()),
            CodiceFiscale = fiscalCode,
            Testo = text,
        };
        JsonStorage.Save(Texts.LI(), record);

        // A failure writing the log is swallowed, so the acceptance saved above still counts.
        try
        {
            File.AppendAllText(Path.Combine(JsonStorage.Cartella, Texts.Li()),
                DateTime.Now.ToString(Texts.fF()) + Texts.LJ() +
                (fiscalCode == Texts.E() ? Texts.Lj() : fiscalCode) + Texts.LK() + record.Impronta +
                Texts.k() + text + Texts.cW());
        }
        catch
        {
        }
    }
}
