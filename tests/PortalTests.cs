using App.Resources;
using Microsoft.Web.WebView2.Core;
using PttConsultazione.Ptt;
using Resources2;

namespace Agenda.Tests;

public class PortalTests
{
    /// <summary>A session manager whose view is initialised; the stand-in ends InitializeAsync at its DevTools call.</summary>
    internal static WebSessionManager Session()
    {
        var session = new WebSessionManager();
        Assert.IsType<NotSupportedException>(Record.Exception(() => session.InitializeAsync().GetAwaiter().GetResult()));
        return session;
    }

    static T Wait<T>(Task<T> task)
    {
        Ui.WaitFor(() => task.IsCompleted, 60);
        return task.GetAwaiter().GetResult();
    }

    [Fact]
    public void PortalButtonClearsPortalCookiesAndOpensThePageAndSessionCookiesRoundTripUntilSignOut()
    {
        Ui.Run(() =>
        {
            var session = Session();
            var cookies = session.Vista.CoreWebView2.CookieManager;
            var kept = cookies.CreateCookie("k", "1", "altro.it", "/");
            var timed = cookies.CreateCookie("t", "2", "www" + Texts.nT(), "/");
            timed.Expires = DateTime.UnixEpoch.AddSeconds(4102444800).ToLocalTime();
            foreach (var c in new[] { kept, timed, cookies.CreateCookie("s", "3", "." + Texts.nT(), "/x") }) cookies.AddOrUpdateCookie(c);

            Assert.True(Wait(session.SaveSessionAsync()));
            var restored = Session();
            Assert.True(restored.RestoreSession());
            var back = Wait(restored.Vista.CoreWebView2.CookieManager.GetCookiesAsync(""));
            Assert.Equal(new[] { ("s", "3", "/x", true), ("t", "2", "/", false) }, back.OrderBy(c => c.Name).Select(c => (c.Name, c.Value, c.Path, c.IsSession)));
            Assert.Equal(timed.Expires, back.Single(c => c.Name == "t").Expires);

            session.ClearIdentity();
            Wait(session.ClearCookiesAndOpenAsync("https://portale.example/accesso").ContinueWith(_ => true));
            Assert.Equal("k", Wait(cookies.GetCookiesAsync("")).Single().Name);
            Assert.Equal("https://portale.example/accesso", session.Vista.Source.AbsoluteUri);
            Assert.Equal("", session.CfIdentita);

            restored.RestartSession();
            Assert.False(Session().RestoreSession());
        });
    }

    [Fact]
    public void RefreshAndOneCaseEndInTheErrorAfterTheSessionCheck()
    {
        Ui.Run(() =>
        {
            var texts = new List<string>();
            var progress = new Progress<DownloadProgress>(p => texts.Add(p.Testo));
            var sync = new CourtSynchronizer(Session());
            foreach (var run in new Func<Task<string>>[] {
                () => sync.RunUpdateAsync(ModoAggiornamento.Automatico, null, progress, CancellationToken.None),
                () => sync.SyncPracticeAsync(CaseTests.Case("1", "pendente"), progress, CancellationToken.None) })
            {
                var task = run();
                Ui.WaitFor(() => task.IsCompleted, 60);
                Assert.IsType<NotSupportedException>(task.Exception.InnerException);
            }
            Ui.WaitFor(() => texts.Count == 2);
            Assert.Equal(new[] { Texts.NH(), Texts.NH() }, texts);
        });
    }

    [Fact]
    public void ErrorResponsesAreTheStatusOrTheBodyText()
    {
        Assert.True(WebSessionManager.IsErrorResponse(500, "tutto bene"));
        Assert.True(WebSessionManager.IsErrorResponse(200, "x " + Texts.GA().ToLower() + " x"));
        Assert.True(WebSessionManager.IsErrorResponse(200, " " + Texts.Ga() + " "));
        Assert.False(WebSessionManager.IsErrorResponse(399, "tutto bene"));
    }

    [Fact]
    public void SignedInUserIsFoundByNameAndEnabledOnlyByTheConfirmedLicenceCode()
    {
        var rows = NameMatcher.ParseNamePairs("Utenti\r\n ROSSI  MARIO\tAvvocato \r\nBIANCHI ANNA\tDelegato\n");
        Assert.Equal(new[] { "ROSSI  MARIO\tAvvocato", "BIANCHI ANNA\tDelegato" }, rows.Select(r => r.raw));
        Assert.Equal(("ROSSI  MARIO", "Avvocato"), NameMatcher.FindMatchingUser("Mario Rossi", rows));
        Assert.Equal(("", ""), NameMatcher.FindMatchingUser("Mario Verdi", rows));

        const string cf = "RSSMRA80A01H501U";
        Assert.Equal((true, "rssmra80a01h501u"), CodeComparer.CompareCodes(cf, "rssmra80a01h501u", true));
        Assert.Equal((false, cf), CodeComparer.CompareCodes(cf, cf, false));
        Assert.False(CodeComparer.CompareCodes(cf, "BNCNNA80A41H501X", true).Item1);
        Assert.False(CodeComparer.CompareCodes("", "", true).Item1);
    }

    [Fact]
    public void DocumentsOfAnEventAreTheTypedOnesOfItsDay()
    {
        Document Doc(string id, string data, string tipo) => new() { Id = id, Data = data, Tipo = tipo };
        var docs = new[] { Doc("1", "05/03/2024", "x" + Texts.pe()), Doc("2", "05/03/2024", "memoria"), Doc("3", "06/03/2024", Texts.pe()) };
        var hearing = new CaseEvent { Data = "05/03/2024", Descrizione = Texts.@do() + " sez. 1" };

        Assert.Equal(new[] { "1" }, HearingMatcher.FindMatchingEntries(docs, hearing).Select(d => d.Id));
        Assert.Empty(HearingMatcher.FindMatchingEntries(docs, new CaseEvent { Data = "05/03/2024", Descrizione = "altro" }));
        Assert.True(HearingMatcher.IsHearingEvent(new CaseEvent { Descrizione = Texts.kB() + " 1" }));
        Assert.False(HearingMatcher.IsHearingEvent(new CaseEvent { Descrizione = "altro" }));
    }

    [Fact]
    public void SavedDocumentsAreNamedByModeAndNeverOverwriteOtherContent()
    {
        var doc = new Document { Data = "05/03/2024", Tipo = "Memoria", Parte = "Ricorrente" };
        Assert.Equal("atto.pdf", DocumentService.FileName(doc, "atto.pdf", Texts.FB()));
        Assert.Equal("2024-03-05 Memoria.pdf", DocumentService.FileName(doc, "atto.pdf", Texts.FC()));
        Assert.Equal("2024-03-05 Memoria - Ricorrente.pdf", DocumentService.FileName(doc, "atto.pdf", Texts.FD()));

        string folder = Temp.Folder();
        string first = DocumentService.SalvaFile(new byte[] { 1 }, "a.pdf", folder).Percorso;
        Assert.Equal(first, DocumentService.SalvaFile(new byte[] { 1 }, "a.pdf", folder).Percorso);
        string other = DocumentService.SalvaFile(new byte[] { 2 }, "a.pdf", folder).Percorso;
        Assert.Equal(Path.Combine(folder, "a (2).pdf"), other);
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(first));
    }
}
