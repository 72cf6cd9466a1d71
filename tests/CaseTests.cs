/*
 * Tests how lists of cases are compared into news items, how first-seen times are stamped, how
 * JSON storage round-trips and falls back on missing or unreadable files, and how a case's first
 * party is matched to folder names. The shared Case builder makes case records from a number, a
 * state and event descriptions, and the document window tests reuse it. Court, register and year
 * are the same for every case built here, so cases differ only by number, state and events.
 */
using System.Text.Json;
using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class CaseTests
{
    /// <summary>
    /// Every event gets the same date, so the diffs and stamps below depend only on descriptions,
    /// numbers and states.
    /// </summary>
    internal static CaseFile Case(string numero, string stato, params string[] eventi) => new()
    {
        Corte = "Corte di giustizia tributaria di primo grado di Firenze", Registro = "RGR", Numero = numero, Anno = "2024", Stato = stato,
        Eventi = eventi.Select(d => new CaseEvent { Data = "05/03/2024", Descrizione = d }).ToList()
    };

    [Fact]
    public void DiffReportsNewCaseChangedStateNewEventAndCaseGone()
    {
        // Case 1 gains event B, case 2 changes state, case 3 disappears, case 4 appears and case 5
        // is unchanged, so case 5 must produce no news item.
        var before = new[] { Case("1", "pendente", "A"), Case("2", "pendente"), Case("3", "pendente"), Case("5", "pendente", "A") };
        var after = new[] { Case("1", "pendente", "A", "B"), Case("2", "definito"), Case("4", "pendente"), Case("5", "pendente", "A") };

        var news = CaseDiffer.Diff(before, after);

        // The expected sequence puts the changed and new cases in the order of the after list,
        // then the case gone from it, and nothing for case 5.
        Assert.Equal(new[] { ("1", Texts.LT()), ("2", Texts.LT()), ("4", Texts.Lr()), ("3", Texts.pq()) }, news.Select(n => (n.Fascicolo.Numero, n.Tipo)));
        // For a new event, the detail line is the event's date, a separator text and the new
        // description, here "B".
        Assert.Equal("05/03/2024" + Texts.ff() + "B", news[0].Dettaglio.Single());
        // For a state change, the detail wraps the old state and the new state in three fixed
        // texts.
        Assert.Equal(Texts.LS() + "pendente" + Texts.Ls() + "definito" + Texts.Bz(), news[1].Dettaglio.Single());
        // BuildReport receives the news, the number 4 and an empty array, and the report must
        // contain its label followed by that 4.
        Assert.Contains(Texts.LV() + "4", CaseDiffer.BuildReport(news, 4, new string[0]));
    }

    [Fact]
    public void NewsStampsOnlyNewEventsOfKnownCasesAndCasesNotYetSeen()
    {
        var old = Case("1", "pendente", "A");
        // Stamps "0" on the old event's first-seen time and on the old case's last news, so the
        // assertions can tell a carried-over stamp from a fresh one.
        old.Eventi[0].PrimaVista = old.UltimaNovita = "0";
        CaseFile known = Case("1", "pendente", "A", "B"), seen = Case("2", "pendente", "C"), fresh = Case("3", "pendente", "D");

        // The key of "seen" is in the set passed last, and the assertions show that this case gets
        // no stamps even though it is absent from the old list, while "fresh", absent from both,
        // is stamped.
        CaseDiffer.UpdateNews(new[] { old }, new[] { known, seen, fresh }, new HashSet<string> { seen.Chiave });

        // The fresh stamp is read back from the new event B rather than from a clock, so the test
        // does not depend on its format.
        string now = known.Eventi[1].PrimaVista;
        // Event A keeps the "0" of the matching old event, and only the new event B gets the new
        // stamp.
        Assert.Equal(new[] { "0", now }, known.Eventi.Select(e => e.PrimaVista));
        // The known case's last news and its updated field both take the new stamp.
        Assert.Equal(new[] { now, now, "", now }, new[] { known.UltimaNovita, known.Aggiornato, seen.UltimaNovita, fresh.UltimaNovita });
        Assert.Equal(new[] { "", "" }, new[] { seen.Eventi[0].PrimaVista, fresh.Eventi[0].PrimaVista });
        Assert.NotEqual("", now);
    }

    [Fact]
    public void StoredCasesRoundTripAndMissingOrCorruptFilesGiveTheFallbackKeepingTheCorruptOne()
    {
        // A unique file name in the storage folder keeps runs from colliding with each other or
        // with real data.
        string name = "prova-" + Guid.NewGuid().ToString("N") + ".json", path = Path.Combine(JsonStorage.Cartella, name);
        var saved = Case("7", "pendente", "A");
        saved.Eventi[0].PrimaVista = "p";
        saved.UltimaNovita = "u";
        saved.Dettaglio.Add("d");

        JsonStorage.Save(name, new List<CaseFile> { saved });
        // The computed key property is left out of the written file.
        Assert.DoesNotContain("Chiave", File.ReadAllText(path));
        // Comparing serialized forms checks that every stored property, including first-seen, last
        // news and details, survives the round trip.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(JsonStorage.Load(name, new List<CaseFile>()).Single()));

        // The same file is reused with another element type, so Save and Load work over any list
        // type.
        JsonStorage.Save(name, new List<CaseSummary> { new() { Nome = "Firenze", CodCom = "D612" } });
        // The space after the colon in the expected text pins down how the file is laid out when
        // written.
        Assert.Contains("\"CodCom\": \"D612\"", File.ReadAllText(path));
        Assert.Equal("Firenze", JsonStorage.Load(name, new List<CaseSummary>()).Single().Nome);

        var fallback = new List<CaseFile>();
        File.WriteAllText(path, "{ rotto");
        // Assert.Same shows that Load hands back the very fallback instance, not a copy, when the
        // content cannot be parsed.
        Assert.Same(fallback, JsonStorage.Load(name, fallback));
        // The unreadable file is kept aside, so the next save does not overwrite what it held.
        JsonStorage.Save(name, fallback);
        // The unreadable content ends up in a file named after the original with an ".illeggibile"
        // suffix.
        Assert.Equal("{ rotto", File.ReadAllText(path + ".illeggibile"));
        File.Delete(path + ".illeggibile");
        File.Delete(path);
        // With the file gone, Load again returns the fallback instance.
        Assert.Same(fallback, JsonStorage.Load(name, fallback));
    }

    [Fact]
    public void FolderIsMatchedOnTheFirstPartyAndTheCourtsPlace()
    {
        var pratica = Case("1", "pendente");
        pratica.Resistente = "ROSSI MARIO";
        // Two folders carry the full party name with a place, one shares only the surname and one
        // is unrelated.
        var cartelle = new[] { "ROSSI MARIO - PRATO", "ROSSI MARIO - FIRENZE", "ROSSI LUIGI", "BIANCHI" };

        var piano = PartyMatcher.FindBestMatch(pratica, cartelle, null, false);

        Assert.Equal("ROSSI MARIO", PartyMatcher.FirstPartyName(pratica));
        // The Firenze folder is the single pick because the case's court is in Firenze; candidates
        // list it first, then the other same-party folder, then the surname-only one, and the
        // unrelated folder is left out.
        Assert.Equal("ROSSI MARIO - FIRENZE", piano.Unica);
        Assert.Equal(new[] { "ROSSI MARIO - FIRENZE", "ROSSI MARIO - PRATO", "ROSSI LUIGI" }, piano.Candidate);

        // A party written in mixed case finds the same folders.
        pratica.Resistente = "Rossi Mario";
        var mixed = PartyMatcher.FindBestMatch(pratica, cartelle, null, false);
        Assert.Equal(piano.Unica, mixed.Unica);
        Assert.Equal(piano.Candidate, mixed.Candidate);
    }
}
