/*
 * Checks that ErrorReporter writes a masked report into the data folder and keeps it queued when
 * the service refuses it, and pins the order in which Sanitize applies its masking rules.
 */
using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class ErrorReportTests
{
    [Fact]
    public void ReportIsWrittenMaskedInTheDataFolderAndKeptWhenSendingFails()
    {
        using var server = new RefusingServer();
        var folder = Temp.Folder();
        // The report service URL is the refusing server, so the send always fails.
        ErrorReporter.Configure("Agenda", "1.0.0", server.Url, folder, () => "", () => "");

        // Each token in the texts is one that a masking rule replaces.
        ErrorReporter.WriteReport("apertura kZ", "errore in La per LA", "Prova", null, true);

        var log = File.ReadAllText(Path.Combine(folder, Texts.kT()));
        Assert.Contains("apertura kX", log);
        Assert.Contains("errore in pnEi per kY", log);
        // The second file holds exactly one line, so the unsent report is kept.
        Assert.Single(File.ReadAllLines(Path.Combine(folder, Texts.kt())));
    }

    [Fact]
    public void PathsAreMaskedBeforeUserNamesAndFileNamesBeforeCaseNumbers()
    {
        // The path pattern ignores case, so it takes "kz" before the user-name pattern sees it.
        Assert.Equal("kX pnEi kY ky", ErrorReporter.Sanitize("kz La LA LB"));
    }
}
