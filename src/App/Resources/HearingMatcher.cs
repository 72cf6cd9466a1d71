/*
 * Recognises hearing events among a case's events and links a case event to agenda documents.
 * IsHearingEvent tests the event's Descrizione, while FindMatchingEntries first narrows the
 * documents to those whose Data equals the event's Data and then takes one of two routes chosen by
 * the Descrizione. One route scores same-day documents by the words they share, through SplitWords
 * and CountMatchingWords, between a captured part of the Descrizione and each Tipo. The other
 * route filters by Tipo patterns and falls back to FindNearestByType, which searches all documents
 * within 90 days of the event's Giorno. The only shared state is the read-only stop-word set.
 */
using System.Text.RegularExpressions;

namespace App.Resources;

public static class HearingMatcher
{
    /// <summary>
    /// True when Descrizione starts with the kB() prefix or matches the kb() pattern; either test
    /// alone is enough.
    /// </summary>
    public static bool IsHearingEvent(CaseEvent entry)
    {
        return entry.Descrizione.StartsWith(Resources2.Texts.kB()) || System.Text.RegularExpressions.Regex.IsMatch(entry.Descrizione, Resources2.Texts.kb());
    }

    /// <summary>
    /// Membership is exact and ordinal, and SplitWords uppercases before checking, so only entries
    /// in their uppercase form ever filter anything.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        Resources2.Texts.kd(), Resources2.Texts.kE(), Resources2.Texts.ke(), Resources2.Texts.kF(), Resources2.Texts.kf(),
        Resources2.Texts.kG(), Resources2.Texts.kg(), Resources2.Texts.kH()
    };

    private static string[] SplitWords(string text)
    {
        // Drops every part under 3 characters, including empty parts left between adjacent
        // separators, then drops stop words.
        return Regex.Split(text.ToUpperInvariant(), Resources2.Texts.kC()).Where((string p) => p.Length >= 3 && !StopWords.Contains(p)).ToArray();
    }

    private static int CountMatchingWords(string[] words, string[] candidates)
    {
        // A word counts once if any candidate is a prefix of it or it is a prefix of a candidate;
        // for example ABC against ABCDE matches either way.
        return words.Count((string p) => candidates.Any((string c) => p.StartsWith(c) || c.StartsWith(p)));
    }

    public static List<Agenda.Document> FindMatchingEntries(IEnumerable<Agenda.Document> documents, CaseEvent entry)
    {
        // Data is compared as strings, so the same day written in another format does not count as
        // same-day.
        List<Agenda.Document> sameDay = documents.Where((Agenda.Document p) => p.Data == entry.Data).ToList();
        Match typeMatch = System.Text.RegularExpressions.Regex.Match(entry.Descrizione, Resources2.Texts.kc());
        if (typeMatch.Success)
        {
            string[] words = SplitWords(typeMatch.Groups[1].Value);
            int best = 0;
            List<Agenda.Document> bestMatches = new List<Agenda.Document>();
            foreach (Agenda.Document document in sameDay)
            {
                int score = CountMatchingWords(words, SplitWords(document.Tipo));
                // Keeps every document tied at the highest score: scores 2, 3, 3, 1 leave the two
                // 3s, and a new higher score discards the earlier ties.
                if (score > best)
                {
                    best = score;
                    bestMatches = new List<Agenda.Document> { document };
                    continue;
                }
                if (score == best && score > 0)
                {
                    bestMatches.Add(document);
                }
            }
            // When no document shares a word, all same-day documents are returned, which may be an
            // empty list.
            return (best > 0) ? bestMatches : sameDay;
        }
        if (entry.Descrizione.StartsWith(Resources2.Texts.@do()))
        {
            List<Agenda.Document> typed = sameDay.Where((Agenda.Document p) => System.Text.RegularExpressions.Regex.IsMatch(p.Tipo, Resources2.Texts.pe())).ToList();
            Match filterMatch = System.Text.RegularExpressions.Regex.Match(entry.Descrizione, Resources2.Texts.kD());
            string typeFilter = (filterMatch.Success ? filterMatch.Groups[1].Value.ToUpperInvariant() : Resources2.Texts.E());
            if (typeFilter != Resources2.Texts.E())
            {
                List<Agenda.Document> filtered = typed.Where((Agenda.Document p) => p.Tipo.Contains(typeFilter)).ToList();
                if (filtered.Count > 0)
                {
                    return filtered;
                }
            }
            // A filter that matched none of typed still returns typed unfiltered; only an empty
            // typed list together with a filter reaches the nearest-date search over all
            // documents.
            if (typed.Count > 0 || typeFilter == Resources2.Texts.E())
            {
                return typed;
            }
            return FindNearestByType(documents, entry, typeFilter);
        }
        return new List<Agenda.Document>();
    }

    private static List<Agenda.Document> FindNearestByType(IEnumerable<Agenda.Document> documents, CaseEvent entry, string typeText)
    {
        DateTime? day = entry.Giorno;
        if (!day.HasValue)
        {
            return new List<Agenda.Document>();
        }
        DateTime target = day.GetValueOrDefault();
        List<(Agenda.Document Entry, double Distance)> candidates = documents
            .Select((Agenda.Document p) =>
            {
                DateTime? date = DateParser.ParseDay(p.Data);
                // Documents whose Data does not parse get double.MaxValue, so the 90-day limit
                // below always drops them.
                return (Entry: p, Distance: date.HasValue ? Math.Abs((date.GetValueOrDefault() - target).TotalDays) : double.MaxValue);
            })
            .Where((c) => c.Distance <= 90d && System.Text.RegularExpressions.Regex.IsMatch(c.Entry.Tipo, Resources2.Texts.pF()))
            .ToList();
        // Documents whose Tipo contains typeText are preferred; if none do, every candidate in
        // range stays.
        List<(Agenda.Document Entry, double Distance)> sameType = candidates.Where((c) => c.Entry.Tipo.Contains(typeText)).ToList();
        if (sameType.Count > 0)
        {
            candidates = sameType;
        }
        if (candidates.Count == 0)
        {
            return new List<Agenda.Document>();
        }
        double nearest = candidates.Min((c) => c.Distance);
        // All candidates at the smallest distance are returned, so distances 3, 5, 3 yield two
        // documents.
        return candidates.Where((c) => c.Distance == nearest).Select((c) => c.Entry).ToList();
    }
}
