/*
 * Picks a usable party label from a case record and uses it, with the record's agenda, to choose
 * among folder names. FindBestMatch first filters by the last three agenda characters and returns
 * at once if exactly one name survives. Otherwise it matches party tokens: it attempts an exact
 * pick only with two tokens, and it returns up to 40 names ordered by OrderCandidatesForUi, which
 * shares the FormaAnagrafica pattern.
 */
using PttConsultazione.Core.Models;
using System.Text.RegularExpressions;
using Texts = Resources2.Texts;

namespace App.Resources
{
    public static class PartyMatcher
    {
        /// <summary>
        /// Sceglie la prima etichetta di parte utilizzabile tra Proponente, Resistente e le voci di Parti, in quest'ordine.
        /// </summary>
        public static string? FirstPartyName(CaseFile caseFile)
        {
            // Empty or whitespace entries and entries matching FilteredPartyPattern are skipped;
            // null comes back when nothing usable is left.
            return new[] { caseFile.Proponente, caseFile.Resistente }
                .Concat(caseFile.Parti.Split(Texts.Iq(), StringSplitOptions.None))
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s) && !FilteredPartyPattern.IsMatch(s));
        }

        /// <summary>
        /// Cerca tra i candidati quello corrispondente alla parte e all'agenda del record.
        /// </summary>
        public static SearchCriteria FindBestMatch(CaseFile caseFile, IReadOnlyList<string> folderNames, string? agenda, bool hasRawAgenda)
        {
            string? party = FirstPartyName(caseFile);
            // From here agenda is never null, and when hasRawAgenda is false the caller's value is
            // discarded.
            agenda = hasRawAgenda ? agenda ?? Texts.E() : Texts.E();

            if (folderNames.Count == 0)
                return new SearchCriteria(null, new List<string>(), agenda);

            if (agenda.Length >= 3)
            {
                // An agenda ending in "/024" gives "024", which is spliced as regex text between
                // Texts.BT() and Texts.pf().
                string year = agenda[^3..];
                List<string> candidates = folderNames.Where(n => Regex.IsMatch(n, Texts.BT() + year + Texts.pf())).ToList();

                if (party != null)
                {
                    string[] tokens = Regex.Replace(party, Texts.kj(), Texts.bA()).ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string? firstToken = tokens.FirstOrDefault(t => t.Length > 1);
                    if (firstToken != null)
                    {
                        // A filter only replaces the list when it leaves at least one name, so a
                        // token absent from every name cannot empty the candidates; the party
                        // stage below follows the same rule.
                        List<string> filtered = candidates.Where(n => n.ToUpperInvariant().Contains(firstToken)).ToList();
                        if (filtered.Count > 0)
                            candidates = filtered;
                    }
                }

                List<string> forma = candidates.Where(n => FormaAnagrafica.IsMatch(n)).ToList();
                if (forma.Count > 0)
                    candidates = forma;

                // With zero or several survivors the agenda result is dropped and the party search
                // decides.
                if (candidates.Count == 1)
                    return new SearchCriteria(candidates[0], candidates, agenda);
            }

            if (party == null)
                return new SearchCriteria(null, new List<string>(), agenda);

            // Tokens are uppercased like the names they are looked for in.
            var partyTokens = Regex.Replace(party, Texts.kj(), Texts.bA())
                .ToUpperInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length > 1)
                .Take(2)
                .ToList();

            // Only the first two tokens longer than one character are kept, so a party made only
            // of single letters gives no match.
            if (partyTokens.Count == 0)
                return new SearchCriteria(null, new List<string>(), agenda);

            var corteBreveTokens = Regex.Replace(caseFile.CorteBreve, Texts.kK(), Texts.E())
                .ToUpperInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 4)
                .ToList();
            // Names are ranked by the first CorteBreve word of four or more characters, after
            // Texts.kK() matches are removed; Texts.kk() is used when there is none.
            string knownWord = corteBreveTokens.Count > 0 ? corteBreveTokens[0] : Texts.kk();

            Regex romanPattern = new(caseFile.Registro == Texts.kL() ? Texts.kM() : Texts.kl());

            var matchesParties = folderNames.Where(n => AllTokensIn(partyTokens, n.ToUpperInvariant())).ToList();
            // With tokens ALFA and BETA, "ALFA BETA SRL" goes to matchesParties and "ALFA GAMMA"
            // to matchesAny, so the two lists never share a name.
            var matchesAny = folderNames.Where(n => n.ToUpperInvariant().Contains(partyTokens[0]) && !matchesParties.Contains(n)).ToList();

            string? exact = null;
            // The three filters narrow in turn, each kept only when non-empty, and exact is set
            // only if one name survives them all.
            if (partyTokens.Count > 1 && matchesParties.Count > 0)
            {
                List<string> narrowed = matchesParties;
                var candidates = narrowed.Where(n => FormaAnagrafica.IsMatch(n)).ToList();
                if (candidates.Count > 0)
                    narrowed = candidates;

                candidates = narrowed.Where(n => romanPattern.IsMatch(n)).ToList();
                if (candidates.Count > 0)
                    narrowed = candidates;

                var final = narrowed.Where(n => n.ToUpperInvariant().Contains(knownWord)).ToList();
                if (final.Count > 0)
                    narrowed = final;

                if (narrowed.Count == 1)
                    exact = narrowed[0];
            }

            var sortedCandidates = OrderCandidatesForUi(matchesParties, romanPattern, knownWord)
                .Concat(OrderCandidatesForUi(matchesAny, romanPattern, knownWord));
            // Full-token matches come before first-token matches, each ordered separately, and the
            // joined list is cut to 40.
            return new SearchCriteria(exact, sortedCandidates.Take(40).ToList(), agenda);

            static bool AllTokensIn(List<string> tokens, string upperName)
                => tokens.All(tok => upperName.Contains(tok));
        }

        private static readonly Regex FilteredPartyPattern = new(Texts.km());
        private static readonly Regex FormaAnagrafica = new(Texts.kN());

        private static List<string> OrderCandidatesForUi(
            IEnumerable<string> names, Regex romanPattern, string knownWord)
        {
            // Booleans sort descending, so true comes first: romanPattern matches, then
            // FormaAnagrafica matches, then names containing knownWord, with ties alphabetical
            // ignoring case.
            return names
                .OrderByDescending(n => romanPattern.IsMatch(n))
                .ThenByDescending(n => FormaAnagrafica.IsMatch(n))
                .ThenByDescending(n => n.ToUpperInvariant().Contains(knownWord))
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
