using App.Resources;

namespace Agenda;

/// <summary>
/// Quali documenti del fascicolo corrispondono a un evento, e quali eventi ne hanno: le regole sono
/// quelle di HearingMatcher.
/// </summary>
public static class DocumentFilter
{
    public static List<Document> Apply(IEnumerable<Document> documenti, CaseEvent evento) => HearingMatcher.FindMatchingEntries(documenti, evento);

    public static List<Document> FindMatches(IEnumerable<Document> documenti, CaseEvent evento) => HearingMatcher.FindMatchingEntries(documenti, evento);

    /// <summary>Vero se l'evento ha documenti da cercare nel fascicolo.</summary>
    public static bool A(CaseEvent evento) => HearingMatcher.IsHearingEvent(evento);
}
