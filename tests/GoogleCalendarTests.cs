/*
 * Tests for the calendar link: importing the credentials file, connecting, calling the calendar
 * and sync without a stored link, and turning hearings into calendar events. The constructor reads
 * and deletes any existing link files and settings, so each test starts without them. Dispose
 * writes the saved bytes back, deletes files the test created, and removes the link folder if it
 * is left empty. The event test swaps the static hearing pattern through reflection and puts it
 * back in a finally block.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Resources;
using Resources2;

namespace Agenda.Tests;

/// <summary>
/// The link's files and the settings live in the user's data folder (the code offers no other):
/// each test starts without them and puts back what it found.
/// </summary>
public class GoogleCalendarTests : IDisposable
{
    /// <summary>
    /// Files[0] is the stored credentials file, which the import test compares with the imported
    /// text.
    /// </summary>
    static readonly string[] Files =
    {
        Path.Combine(GoogleCalendarClient.Cartella, Texts.Hw()), Path.Combine(GoogleCalendarClient.Cartella, Texts.HX()), Path.Combine(JsonStorage.Cartella, Texts.Lg())
    };
    /// <summary>
    /// Only files that existed at construction become keys, so Dispose deletes, rather than
    /// restores, a file first written by a test.
    /// </summary>
    readonly Dictionary<string, byte[]> found = new();

    public GoogleCalendarTests()
    {
        // The connect test checks that CredenzialiPresenti is false at the start, which relies on
        // these deletions.
        foreach (var file in Files.Where(File.Exists))
        {
            found[file] = File.ReadAllBytes(file);
            File.Delete(file);
        }
    }

    public void Dispose()
    {
        foreach (var file in Files)
        {
            if (found.TryGetValue(file, out var bytes)) File.WriteAllBytes(file, bytes);
            else if (File.Exists(file)) File.Delete(file);
        }
        // An emptiness check keeps the folder when anything else remains in it.
        if (Directory.Exists(GoogleCalendarClient.Cartella) && !Directory.EnumerateFileSystemEntries(GoogleCalendarClient.Cartella).Any())
            Directory.Delete(GoogleCalendarClient.Cartella);
    }

    /// <summary>
    /// Every call writes to the same name, so each call replaces the previous file's content.
    /// </summary>
    static string SecretFile(string json)
    {
        var path = Path.Combine(Temp.Folder(), "client_secret.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// The import test checks that the stored file equals this text exactly.
    /// </summary>
    const string Good = "{\"installed\":{\"client_id\":\"id-prova\",\"client_secret\":\"segreto\"}}";

    [Fact]
    public void ImportedCredentialsAreStoredAndShownAndBadFilesAreRefused()
    {
        Ui.Run(() =>
        {
            using var form = new Form();
            var panel = new DeadlineSyncPanel();
            form.Controls.Add(panel);
            form.Show();
            Assert.Contains(Ui.All(panel).OfType<Label>(), l => l.Text == Texts.et());
            // The import button opens the file dialog (Mono's dialog can't be answered: it is closed).
            bool opened = false;
            // The timer ticks while the modal dialog runs. Every 50 ms it looks for a visible form
            // whose type name is "DialogForm" and cancels it, so PerformClick returns, and opened
            // shows that the dialog appeared.
            using var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (_, _) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "DialogForm" && f.Visible).ToList())
                {
                    opened = true;
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                }
            };
            closer.Start();
            Ui.Find<GlyphButton>(panel, Texts.em()).PerformClick();
            Assert.True(opened);

            GoogleCalendarClient.ImportClientSecret(SecretFile(Good));
            // The label changes only after RefreshStatus runs, since the import alone doesn't
            // update the panel.
            panel.RefreshStatus();

            Assert.Equal(Good, File.ReadAllText(Files[0]));
            Assert.True(GoogleCalendarClient.CredenzialiPresenti);
            Assert.Contains(Ui.All(panel).OfType<Label>(), l => l.Text == Texts.eT());
        });
        // A file without client_id, or not JSON at all, leaves the stored one as it was.
        var error = Assert.Throws<InvalidOperationException>(() => GoogleCalendarClient.ImportClientSecret(SecretFile("{\"web\":{\"client_secret\":\"s\"}}")));
        Assert.Contains("client_id", error.Message);
        // Both refused imports run before the check on the next line, which shows that neither
        // replaced the stored file.
        Assert.ThrowsAny<JsonException>(() => GoogleCalendarClient.ImportClientSecret(SecretFile("non json")));
        Assert.Equal(Good, File.ReadAllText(Files[0]));
    }

    [Fact]
    public async Task ConnectNeedsCredentialsAndThenEndsInTheAuthorizationError()
    {
        var client = new GoogleCalendarClient();
        Assert.False(GoogleCalendarClient.CredenzialiPresenti);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AuthorizeAsync(CancellationToken.None));
        Assert.Equal("credenziali del collegamento non trovate", error.Message);

        GoogleCalendarClient.ImportClientSecret(SecretFile(Good));
        // The loopback listener starts, then the browser cannot be opened on this machine (or the
        // wait is cancelled): either way the call ends in an error and no link is stored.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The 20-second token bounds the wait if the browser step doesn't fail at once.
        var failure = await Assert.ThrowsAnyAsync<Exception>(() => client.AuthorizeAsync(timeout.Token));
        Assert.True(failure is System.ComponentModel.Win32Exception or OperationCanceledException, failure.ToString());
        Assert.False(GoogleCalendarClient.Collegato);
    }

    [Fact]
    public async Task CalendarAndSyncWithoutALinkEndInTheMissingTokenError()
    {
        var raised = new List<string>();
        Ui.Run(() =>
        {
            using var panel = new DeadlineSyncPanel();
            panel.ScegliCalendarioRichiesto += (_, _) => raised.Add("calendario");
            panel.SincronizzaRichiesto += (_, _) => raised.Add("sincronizza");
            // Checking the box before the clicks lets the later Load show that the panel saved
            // this choice.
            Ui.All(panel).OfType<CheckBox>().Single(c => c.Text == Texts.eC()).Checked = true;
            Ui.Find<GlyphButton>(panel, Texts.eM()).PerformClick();
            Ui.Find<GlyphButton>(panel, Texts.en()).PerformClick();
        });
        // The panel saves what is on screen before asking for the flow.
        Assert.Equal(new[] { "calendario", "sincronizza" }, raised);
        Assert.True(AgendaSettings.Load().EventoConOrario);

        var client = new GoogleCalendarClient();
        Assert.False(GoogleCalendarClient.Collegato);
        Assert.Equal("nessun token memorizzato", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetCalendarsAsync())).Message);
        var sync = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SyncEventsAsync(new[] { CaseTests.Case("1", "pendente") }, AgendaSettings.Load()));
        Assert.Equal("nessun token memorizzato", sync.Message);
    }

    [Fact]
    public void EventsFromTwoCasesFollowTheTemplateTheTimeOptionAndTheDepositRules()
    {
        // The hearing pattern is a hidden string: a line "day [h:mm] section kind[|outcome]" stands in for it here.
        var field = typeof(CaseHearing).GetField(nameof(CaseHearing.HearingPattern));
        // The original instance is kept so that the finally block can restore the shared static
        // field.
        var pattern = field.GetValue(null);
        // Groups 1 to 5 are the day, hours, minutes, section and text, in the order Attivita reads
        // them.
        field.SetValue(null, new Regex(@"^(\S+)(?: (\d+):(\d+))? (\S+) (.*)$"));
        try
        {
            var timed = CaseTests.Case("1", "pendente", "10/09/2024 9:30 2 UDIENZA");
            var decided = CaseTests.Case("2", "pendente", "17/01/2025 3 CAMERA" + Texts.BT() + "accolto");
            var settings = new AgendaSettings { TitoloEvento = Texts.In() + Texts.IR() + Texts.IO(), EventoConOrario = true, TerminiDeposito = true };
            settings.SigleCorti[timed.Corte] = "CGT FI";

            var events = BookingRules.ExpandEvents(new[] { timed, decided }, new DateTime(2000, 1, 1), settings);

            // The timed hearing gives its own event plus deposit days. 20 days back from 10
            // September, with August skipped, gives 19 July. 10 days back gives 31 July, then one
            // more day lands on 30 July. The case with an outcome gives only its hearing, dated by
            // day.
            Assert.Equal(new[] { new DateTime(2024, 9, 10, 9, 30, 0), new DateTime(2024, 7, 19), new DateTime(2024, 7, 30), new DateTime(2025, 1, 17) }, events.Select(e => e.Inizio));
            // Only the first event carries a time, because the second hearing has no time group
            // and the deposit days are whole days.
            Assert.Equal(new[] { true, false, false, false }, events.Select(e => e.ConOra));
            // The title template turns into the abbreviation set in SigleCorti for the case's
            // court.
            Assert.Equal("CGT FI", events[0].Titolo);
            Assert.EndsWith("CGT FI", events[1].Titolo);
            Assert.Equal(4, events.Select(e => e.Id).Distinct().Count());
            // The synced key the hearings view looks up is the id the hearing is sent under.
            var hearing = timed.Attivita().Single();
            Assert.Equal(events[0].Id, HearingTools.BuildEventId(hearing.Fascicolo, hearing.Data));

            settings.EventoConOrario = settings.TerminiDeposito = false;
            // With both options off, only the two hearings remain, and neither carries a time.
            Assert.Equal(new[] { false, false }, BookingRules.ExpandEvents(new[] { timed, decided }, new DateTime(2000, 1, 1), settings).Select(e => e.ConOra));
        }
        finally { field.SetValue(null, pattern); }
    }
}
