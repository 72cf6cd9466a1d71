/*
 * Exercises the date rules the synchronizer uses to decide which cases to refresh: the nearest
 * prefixed event, the latest valid past event, the ninety-day staleness test, the weekly slot hash
 * and the refresh-due check. It also covers copying manual events back after a refresh and
 * choosing cases for document import. All event dates are day offsets from the fixed reference R,
 * written as dd/MM/yyyy in the invariant culture.
 */
using System.Globalization;
using Resources2;

namespace Agenda.Tests;

public class CourtSynchronizerRulesTests
{
    /// <summary>
    /// A fixed reference date keeps every day offset below stable.
    /// </summary>
    static readonly DateTime R = new(2024, 6, 1);

    static CaseEvent Ev(int days, string testo, string data = null) =>
        new() { Data = data ?? R.AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Descrizione = testo };

    /// <summary>
    /// Every case built here carries the same state from Texts.fB(); the staleness test changes it
    /// to show that the state matters.
    /// </summary>
    static CaseFile Case(params CaseEvent[] eventi) => new() { Stato = Texts.fB(), Eventi = eventi.ToList() };

    [Fact]
    public void NearestEventIsTheClosestPrefixedOneWithinSixtyDaysElseHundredForAnEventInThePastThirtyElseNull()
    {
        // Passes R as the current day, so distances are counted from the reference date, not from
        // the real clock.
        double? Near(params CaseEvent[] e) => CourtSynchronizer.GetDaysToNearestEvent(Case(e), R);

        // "do B" at +3 wins: "do A" at -4 is farther, "do C" at +61 is outside the window, "x"
        // lacks the prefix and "n/d" cannot be parsed, so distances are absolute day counts.
        Assert.Equal(3, Near(Ev(-4, "do A"), Ev(3, "do B"), Ev(61, "do C"), Ev(1, "x"), Ev(0, "do D", "n/d")));
        // A prefixed event exactly 60 days back still counts and gives 60, so the window is
        // inclusive on both sides.
        Assert.Equal(60, Near(Ev(-60, "do")));
        // The prefixed event at +61 is outside, and the unprefixed event 30 days back yields the
        // fixed value 100.
        Assert.Equal(100, Near(Ev(61, "do"), Ev(-30, "x")));
        // Nothing qualifies: the unprefixed events are 31 days back or in the future, and the
        // prefixed one is 61 days back.
        Assert.Null(Near(Ev(-31, "x"), Ev(1, "x"), Ev(-61, "do")));
    }

    [Fact]
    public void LatestValidDateIsTheLatestPastEventAtMostSixtyDaysOldAndNotTerminal()
    {
        DateTime? Latest(params CaseEvent[] e) => CourtSynchronizer.GetLatestValidEventDate(Case(e), R);

        // The latest past event at -5 wins over -20 and -40, and the "n/d" event is skipped.
        Assert.Equal(R.AddDays(-5), Latest(Ev(-20, "a"), Ev(-5, "b"), Ev(-40, "c"), Ev(0, "d", "n/d")));
        // The 60-day limit is inclusive.
        Assert.Equal(R.AddDays(-60), Latest(Ev(-60, "a")));
        Assert.Null(Latest(Ev(-61, "a")));
        // A parsable event dated on R itself gives null instead of falling back to the -5 event.
        Assert.Null(Latest(Ev(-5, "a"), Ev(0, "b")));
        // When the latest event's description ends with Texts.fA(), the result is null instead of
        // the earlier -9 date.
        Assert.Null(Latest(Ev(-9, "a"), Ev(-5, "x" + Texts.fA())));
        Assert.Null(Latest());
    }

    [Fact]
    public void ManualEventsLostByTheRefreshAreCopiedBackUnlessTheSameOrAnUnmarkedPrefixedOneStands()
    {
        // m is appended to descriptions as a mark, and p is put in front as a prefix.
        string m = Texts.Fz(), p = Texts.FZ();
        var nuovo = Case(Ev(-2, "b" + m), Ev(-3, p + "x"), Ev(-5, p + "y" + m));
        var vecchio = Case(Ev(-1, "a" + m), Ev(-2, "b" + m), Ev(-3, "c" + m), Ev(-4, "d"), Ev(-5, "e" + m));
        vecchio.Eventi[0].PrimaVista = "pv";

        // With no old case, the new case is left untouched.
        CourtSynchronizer.CopyMissingManualEvents(nuovo, null);
        Assert.Equal(3, nuovo.Eventi.Count);
        CourtSynchronizer.CopyMissingManualEvents(nuovo, vecchio);

        // a+m is copied back; b+m is already present; c+m is not copied because an unmarked
        // p-event stands on its date; d has no mark; e+m is copied because the p-event on its date
        // is marked. Copies follow the new events in the old order.
        Assert.Equal(new[] { "b" + m, p + "x", p + "y" + m, "a" + m, "e" + m }, nuovo.Eventi.Select(e => e.Descrizione));
        // A copied event keeps the old event's date and its first-seen stamp.
        Assert.Equal((vecchio.Eventi[0].Data, "pv"), (nuovo.Eventi[3].Data, nuovo.Eventi[3].PrimaVista));
    }

    [Fact]
    public void PendingCaseIsStaleOnlyWhenItsLatestDateIsMoreThanNinetyDaysOld()
    {
        bool Stale(CaseFile c) => CourtSynchronizer.IsStaleForNinetyDays(c, R);
        var deposited = Case(Ev(-200, "a"));
        // The filing date, 10 days before R, counts as the case's latest date.
        deposited.Depositato = R.AddDays(-10).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var other = Case(Ev(-200, "a"));
        other.Stato = "x";

        // The latest event is 91 days old, so the case is stale.
        Assert.True(Stale(Case(Ev(-100, "a"), Ev(-91, "b"))));
        // Exactly 90 days is not stale.
        Assert.False(Stale(Case(Ev(-90, "a"))));
        // The 10-day-old filing date outweighs the 200-day-old event.
        Assert.False(Stale(deposited));
        // A case in any other state is never stale.
        Assert.False(Stale(other));
        Assert.False(Stale(Case()));
    }

    [Fact]
    public void WeekSlotIsFnv1aOverUtf16CharsModuloSeven()
    {
        // The empty string still maps to slot 2, the FNV-1a starting value modulo 7, and "Città €"
        // is hashed as UTF-16 code units.
        Assert.Equal(new[] { 2, 5, 0, 4 }, new[] { "", "a", "foobar", "Città €" }.Select(CourtSynchronizer.ComputeWeekSlot));
    }

    [Fact]
    public void RefreshIsDueWhenTheReadIsMissingBadOrAWeekOldElseOnlyOnTheKeysSlotDay()
    {
        // slotDay must be the weekday that ComputeWeekSlot gives key "a"; otherDay is the day
        // after.
        DateTime slotDay = new(2024, 6, 6, 10, 0, 0), otherDay = slotDay.AddDays(1);
        // Builds the last-read time "age" days before now, in the format given by Texts.EW().
        bool Due(DateTime now, double age) => CourtSynchronizer.IsDueForRefresh("a", now.AddDays(-age).ToString(Texts.EW()), now);

        // A missing or unparsable last read always makes a refresh due.
        Assert.True(CourtSynchronizer.IsDueForRefresh("a", null, otherDay));
        Assert.True(CourtSynchronizer.IsDueForRefresh("a", "n/d", otherDay));
        // Off the slot day, a read exactly 7 days old is due, but 6.9 days is not.
        Assert.True(Due(otherDay, 7));
        Assert.False(Due(otherDay, 6.9));
        // On the key's slot day, even a one-day-old read is due.
        Assert.True(Due(slotDay, 1));
    }

    /// <summary>
    /// Collects each progress text, so the import test can count which cases were announced.
    /// </summary>
    sealed class Reports : IProgress<DownloadProgress>
    {
        public readonly List<string> Seen = new();
        public void Report(DownloadProgress value) => Seen.Add(value.Testo);
    }

    [Fact]
    public void DocumentImportTakesNearCasesAndCasesWithASinceDateAndAForcedCaseWhateverItsDates()
    {
        CaseEvent Day(int days, string testo) => new() { Data = DateTime.Today.AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Descrizione = testo };
        // idle has no events, since has an event 10 days ago, and near has a prefixed hearing in 3
        // days, dated from today because the import reads the real clock.
        CaseFile idle = Case(), since = Case(Day(-10, "a")), near = Case(Day(3, Texts.@do() + " udienza"));
        since.Numero = "1"; near.Numero = "2";
        int Import(bool force, params CaseFile[] practices)
        {
            var reports = new Reports();
            // The private ProcessPracticesAsync is called by reflection on a synchronizer built
            // with null, with an empty court list, and the last argument is the force flag.
            var run = (Task<int>)typeof(CourtSynchronizer).GetMethod("ProcessPracticesAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(new CourtSynchronizer(null), new object[] { practices, new List<CaseSummary>(), reports, new List<string>(), CancellationToken.None, force });
            // The result must be 0 for every run here.
            Assert.Equal(0, run.GetAwaiter().GetResult());
            // Each selected case is announced before its court is looked up (no court is known here, so each one fails).
            return reports.Seen.Count(t => t.StartsWith(Texts.NE()));
        }

        // Without force, only since and near are taken, and idle is left out.
        Assert.Equal(2, Import(false, idle, since, near));
        // With force, idle is taken even though it has no events.
        Assert.Equal(1, Import(true, idle));
    }
}
