using Agenda;

namespace App.Resources;

/// <summary>
/// Contenuto della licenza, così com'è scritto nel file firmato.
/// </summary>
/// <param name="CodiceFiscale">codice fiscale dell'intestatario, sedici caratteri</param>
/// <param name="Macchina">"*" per una licenza su più PC, altrimenti l'impronta del PC</param>
public sealed record LicenseData(
    string Prodotto,
    string CodiceFiscale,
    string Nome,
    string Tipo,
    string Rilascio,
    string Scadenza,
    string Macchina,
    string Emittente)
{
    /// <summary>Vero se è una licenza di prova.</summary>
    public bool Prova => Tipo == "PROVA";

    /// <summary>Il giorno della scadenza, incluso: l'ultimo giorno in cui il programma è ancora aperto.</summary>
    public DateTime DataScadenza => System.DateTime.ParseExact(Scadenza, "yyyy-MM-dd", null);
}

/// <summary>
/// Esito dell'esame del file di licenza.
/// </summary>
/// <param name="Valida">vero se la licenza autorizza ad avviare il programma</param>
/// <param name="Motivo">
/// perché la licenza non c'è o non va bene; vuoto se è valida
/// </param>
/// <param name="Dati">i dati della licenza, se il file c'è e la firma regge, anche se poi è scaduta o di altra macchina</param>
public sealed record LicenseResult(bool Valida, string Motivo, LicenseData? Dati)
{
    /// <summary>Giorni alla scadenza, incluso oggi; zero se non c'è.</summary>
    public int GiorniResidui =>
        Dati is null ? 0 : System.Math.Max(0, (int)System.Math.Ceiling((Dati.DataScadenza.AddDays(1) - System.DateTime.Now).TotalDays));
}

/// <summary>
/// Lettura, verifica e installazione della licenza del programma.
/// </summary>
public static class LicenseManager
{
    /// <summary>Nome predefinito del prodotto nella licenza.</summary>
    public const string DefaultProductName = "PTT-Consultazione";

    /// <summary>
    /// Impronta del PC: otto byte del SHA-256 della stringa "prefisso + MachineGuid" (o, se manca, del nome del PC),
    /// scritti esadecimali in maiuscolo e separati ogni quattro cifre.
    /// </summary>
    public static string MachineId()
    {
        // The 64-bit view is requested so a 32-bit process still reads the same MachineGuid.
        using var tasto = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // If the key or the value is missing, the fingerprint depends on the computer name and
        // changes when the computer is renamed.
        string guid = tasto?.GetValue("MachineGuid") as string ?? System.Environment.MachineName;
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("PTT-Prontuario" + guid));
        // Only the first eight hash bytes are used: sixteen hex digits in four groups, as in
        // "1A2B-3C4D-5E6F-7081".
        return string.Join("-", Enumerable.Range(0, 4).Select(i => System.Convert.ToHexString(hash, 0, 8).Substring(i * 4, 4)));
    }

    /// <summary>Vero se la licenza nella cartella di base è valida ed è intestata al codice fiscale dato.</summary>
    public static bool IsLicensedTo(string codiceFiscale)
    {
        // This always reads the base folder under ApplicationData, not the active profile's folder
        // that FileLicenza points to.
        var esito = LoadLicense(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), DefaultProductName, "licenza.ptt"), DefaultProductName);
        // The stored code is compared without normalisation, so spaces in the file's code make the
        // match fail.
        return esito.Valida && esito.Dati is not null && string.Equals(esito.Dati.CodiceFiscale, IdentifierValidator.Normalize(codiceFiscale), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cartella dei dati del profilo in uso; senza profilo in uso, la cartella di base.
    /// </summary>
    public static string CartellaDati => ProfileStore.Attivo == ""
        ? ProfileStore.CartellaBase
        : ProfileStore.GetUserFolder(ProfileStore.Attivo);

    /// <summary>Percorso del file di licenza.</summary>
    public static string FileLicenza => Path.Combine(CartellaDati, "licenza.ptt");

    /// <summary>
    /// Esame della licenza esistente, senza effetti.
    /// </summary>
    /// <param name="file">percorso del file; <c>null</c> per quello predefinito</param>
    /// <param name="prodotto">nome del prodotto nella licenza</param>
    public static LicenseResult LoadLicense(string? file = null, string prodotto = "PTT-Consultazione")
    {
        file ??= FileLicenza;
        if (!File.Exists(file))
            return new LicenseResult(false, "Licenza non trovata. Metti il file ricevuto in questa cartella e riavvia il programma.", null);

        try
        {
            // Any malformed JSON, missing property, bad Base64 or bad date ends up in the catch
            // below as an unreadable licence.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            byte[] contenuto = System.Convert.FromBase64String(doc.RootElement.GetProperty("contenuto").GetString()!);
            byte[] firma = System.Convert.FromBase64String(doc.RootElement.GetProperty("firma").GetString()!);

            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.FromXmlString("<RSAKeyValue><Modulus>mYYRMNZKEfM9IY5u17kDcLdZPW0UNk+q6RjTTouQJP2kQMt7Hu1lUhB/VoLL0J4/PXLR6KOwxVoR8hUcODbW8Oz8eY+zUr0FLYbwiB5j94AWZvyFNhPS7qZtOY6qJdoyymzOeuAgWFweFkiHz7XllGIxMdy+Ii8iRrLwmQrZUQJWJ6SBDR81aeGckAco8HpdrslOgNXQUC+/9cvS1GIDxenHV5+6uFrH8lg31mXwXwQT2dyRQ5H/tc5aS9z2s77bgGsVHuwCx6FaDKzHik1Xn2Q3xkp8aaPr/gOLvBFz/t+6lwD6XSkGCcz9rghPLD9H4LrBNOrjQ/sq/evwCCqLNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // The signature covers the raw "contenuto" bytes, so it is checked before anything in
            // them is deserialised or trusted.
            if (!rsa.VerifyData(contenuto, firma, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                return new LicenseResult(false, "Licenza non valida (file alterato).", null);

            // From here on the data carry a valid signature and are returned even when a later
            // check fails, so the caller can show the holder and the date.
            var dati = System.Text.Json.JsonSerializer.Deserialize<LicenseData>(contenuto)!;
            if (dati.Prodotto != prodotto)
                return new LicenseResult(false, "Licenza di un altro programma.", dati);
            if (!IdentifierValidator.IsValidFiscalCode(dati.CodiceFiscale))
                return new LicenseResult(false, "Codice fiscale della licenza non valido.", dati);
            // "*" is checked first so a licence for several PCs never calls MachineId.
            if (dati.Macchina != "*" && !string.Equals(dati.Macchina, MachineId(), System.StringComparison.OrdinalIgnoreCase))
                return new LicenseResult(false, "Questa licenza è per un altro computer. Chiedine una per questo PC in farmacia.", dati);
            // Comparing with Today keeps the expiry day itself usable until midnight.
            if (dati.DataScadenza < System.DateTime.Today)
            {
                bool valida = false;
                string motivo = dati.Prova
                    ? $"Periodo di prova scaduto il {dati.DataScadenza:dd/MM/yyyy}"
                    : $"Licenza scaduta il {dati.DataScadenza:dd/MM/yyyy}";
                return new LicenseResult(valida, motivo, dati);
            }
            return new LicenseResult(true, "", dati);
        }
        catch (System.Exception ex)
        {
            // Data are null here because nothing has been verified.
            return new LicenseResult(false, "Licenza illeggibile: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Controlla e, se è tutto a posto, installa la licenza scelta. Non installa se la firma non torna.
    /// </summary>
    public static LicenseResult Activate(string file)
    {
        // The product name is fixed here, so a file for another product is refused before anything
        // is copied.
        LicenseResult esito = LoadLicense(file, "PTT-Consultazione");
        if (!esito.Valida) return esito;

        // Copying the file unchanged keeps the signature valid at the destination; the folder
        // follows the active profile when the copy runs.
        Directory.CreateDirectory(CartellaDati);
        File.Copy(file, FileLicenza, overwrite: true);
        return esito;
    }
}
