/*
 * Checks that LicenseManager refuses missing, altered and unreadable licence files with distinct
 * reasons and no data, and that Activate does not install an unreadable file.
 */
using App.Resources;

namespace Agenda.Tests;

public class LicenseTests
{
    [Fact]
    public void MissingLicenceIsRefused()
    {
        // The path lies in a fresh empty folder, so the file never exists.
        var result = LicenseManager.LoadLicense(Path.Combine(Temp.Folder(), "licenza.ptt"));
        Assert.False(result.Valida);
        Assert.StartsWith("Licenza non trovata", result.Motivo);
        Assert.Null(result.Dati);
    }

    [Fact]
    public void AlteredLicenceIsRefusedBeforeItsDataAreRead()
    {
        var file = Path.Combine(Temp.Folder(), "licenza.ptt");
        var contenuto = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new LicenseData("PTT-Consultazione", "RSSMRA85T10A562S", "Mario Rossi", "PIENA", "2026-01-01", "2099-12-31", "*", "prova"));
        // The content is well formed, but the signature field holds 256 bytes that were not made
        // by signing it.
        File.WriteAllText(file, "{\"contenuto\":\"" + Convert.ToBase64String(contenuto) + "\",\"firma\":\"" + Convert.ToBase64String(new byte[256]) + "\"}");

        var result = LicenseManager.LoadLicense(file);

        Assert.False(result.Valida);
        Assert.Equal("Licenza non valida (file alterato).", result.Motivo);
        // No data is returned once the signature check fails.
        Assert.Null(result.Dati);
    }

    [Fact]
    public void UnreadableLicenceIsRefusedAndNotInstalled()
    {
        var file = Path.Combine(Temp.Folder(), "licenza.ptt");
        File.WriteAllText(file, "non è json");

        var result = LicenseManager.Activate(file);

        Assert.False(result.Valida);
        Assert.StartsWith("Licenza illeggibile: ", result.Motivo);
        // Either no licence is installed or the installed one is not this file's text, so an
        // existing licence is allowed to remain.
        Assert.False(File.Exists(LicenseManager.FileLicenza) && File.ReadAllText(LicenseManager.FileLicenza) == "non è json");
    }
}
