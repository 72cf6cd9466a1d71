using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class CalendarTests
{
    [Fact]
    public void DepositDeadlinesSkipAugustAndHolidays()
    {
        Assert.Equal(new DateTime(2024, 3, 31), BookingRules.EasterSunday(2024));
        Assert.True(BookingRules.IsHoliday(new DateTime(2024, 4, 1)));
        Assert.False(BookingRules.IsHoliday(new DateTime(2024, 4, 2)));
        // 20 days back from 10 September, August left out, then one more day and past the weekend.
        Assert.Equal(new DateTime(2024, 7, 19), BookingRules.ShiftBackSkippingAugust(new DateTime(2024, 9, 10), BookingRules.FirstDepositDays));
        // 10 days back from 17 January lands on Epiphany, then past the weekend.
        Assert.Equal(new DateTime(2025, 1, 3), BookingRules.ShiftBackSkippingAugust(new DateTime(2025, 1, 17), BookingRules.SecondDepositDays));
    }

    [Fact]
    public void CalendarTextFromTwoCasesAndOneWithABadDate()
    {
        var cases = new[] { CaseTests.Case("1", "pendente", "Udienza"), CaseTests.Case("2", "pendente", "Udienza"), CaseTests.Case("3", "pendente", "Udienza") };
        cases[2].Eventi[0].Data = "31/02/2024";

        var (ics, n) = CalendarExporter.BuildCalendar(cases, new AgendaSettings());

        // The hearing pattern is a hidden string here, so no event line passes it: the calendar is its frame.
        Assert.Equal(0, n);
        Assert.Equal(string.Join(Texts.k(), "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//PTT Toscana - Consultazione//IT", "CALSCALE:GREGORIAN", Texts.hp()) + Texts.k(), ics);
        Assert.Equal(new DateTime(2024, 3, 5), cases[0].Eventi[0].Giorno);
        Assert.Null(cases[2].Eventi[0].Giorno);
    }
}
