/*
 * Brings locally stored case files up to date from data read through a web session. RunUpdateAsync
 * picks courts by update mode and lists each court's cases. It reuses a stored copy or fetches
 * details, then hands the new copies to ProcessPracticesAsync, which opens case folders and adds
 * events built from their documents. The merged cases are diffed against the stored ones, saved
 * and turned into a report. SyncPracticeAsync runs the same pipeline for one case with document
 * processing forced. The static helpers decide which cases need work and spread periodic refreshes
 * over a seven-day cycle.
 */
namespace Agenda;

using System.Collections;
using System.Text.RegularExpressions;
using App.Resources;

public sealed class CourtSynchronizer(WebSessionManager browser)
{
    /// <summary>
    /// Both fields wrap the same WebSessionManager: client serves court and case listings and
    /// detail fetches, while session is handed to DocumentService to open case folders.
    /// </summary>
    private readonly ControversyClient client = new(browser);
    private readonly WebSessionManager session = browser;
    public const string ProceduralFileSuffix = " (dal fascicolo processuale)";
    /// <summary>
    /// The three patterns are built once from resource texts and ignore case. This one rejects a
    /// latest event as a "since" date; the next filters document types for ImportTypedEventsSince;
    /// the third gates IsStaleForNinetyDays on the case state.
    /// </summary>
    private static readonly Regex TerminalEventPattern = new(Resources2.Texts.fA(), RegexOptions.IgnoreCase);
    private static readonly Regex TrackedDocumentTypePattern = new(Resources2.Texts.fa(), RegexOptions.IgnoreCase);
    private static readonly Regex PendingStatePattern = new(Resources2.Texts.fB(), RegexOptions.IgnoreCase);
    /// <summary>
    /// A latest event older than this many days gives no "since" date in GetLatestValidEventDate.
    /// </summary>
    private const int MaxDaysSinceLastEvent = 60;
    /// <summary>
    /// Caps how many cases one ProcessPracticesAsync call opens, since each open costs remote
    /// requests and a 1.5 s pause.
    /// </summary>
    private const int MaxPracticesPerRun = 40;

    public static double? GetDaysToNearestEvent(CaseFile practice, DateTime reference)
    {
        var events = practice.Eventi
            .Where(e => e.Giorno.HasValue)
            .Select(e => (e.Giorno!.Value, e.Descrizione.StartsWith(Resources2.Texts.@do())))
            .ToList();
        var distances = events
            .Where(x => x.Item2
                && Math.Abs((x.Item1 - reference).TotalDays) <= 60)
            .Select(
                x => Math.Abs((x.Item1 - reference).TotalDays)).ToList();
        if (distances.Count > 0)
        {
            return distances.Min();
        }

        // This fallback looks at every dated event, flagged or not, but only past ones: an
        // unflagged event 10 days ago yields 100.0.
        if (events.Any(
            x =>
            {
                var days = (reference - x.Item1).TotalDays;
                return days >= 0 && days <= 30;
            }))
        {
            return 100.0;
        }

        return null;
    }
    /// <summary>
    /// Gives the date to import typed documents from: null when any event falls on or after the
    /// reference, when there are no dated events, when the latest is over 60 days old, or when its
    /// description matches the terminal pattern. Example: with reference June 10 and nothing later,
    /// a last event on May 1 (40 days) is returned; one on April 1 (70 days) gives null.
    /// </summary>
    public static DateTime? GetLatestValidEventDate(CaseFile practice, DateTime reference)
    {
        var dated = practice.Eventi
            .Where(e => e.Giorno.HasValue)
            .ToList();
        if (dated.Any(e => e.Giorno >= reference))
        {
            return null;
        }

        // Sorting ascending and taking the last element yields the latest date; only that event's
        // description is tested against the terminal pattern.
        var last = dated.OrderBy(
            e => e.Giorno).LastOrDefault();
        if (last == null
            || (reference - last.Giorno!.Value).TotalDays > MaxDaysSinceLastEvent
            || TerminalEventPattern.IsMatch(last.Descrizione))
        {
            return null;
        }

        return last.Giorno;
    }

    /// <summary>
    /// Descriptions ending with the Fz text have the shape ImportDepositEvents and
    /// ImportTypedEventsSince build, so this carries such events from the previous copy onto a
    /// freshly fetched one. A null previous copy means there is nothing to carry over.
    /// </summary>
    public static void CopyMissingManualEvents(CaseFile practice, CaseFile? vecchio)
    {
        if (vecchio == null)
        {
            return;
        }

        foreach (var oldEvent in vecchio.Eventi.Where(
            e => e.Descrizione.EndsWith(Resources2.Texts.Fz())))
        {
            // An old event is skipped when the new copy has an event on the same Data that has the
            // identical description, or that starts with the FZ text without ending in the Fz
            // text. Only Data, Descrizione and PrimaVista are copied.
            if (!practice.Eventi.Any(
                e => e.Data == oldEvent.Data
                    && (e.Descrizione == oldEvent.Descrizione
                        || (e.Descrizione.StartsWith(Resources2.Texts.FZ()) && !e.Descrizione.EndsWith(Resources2.Texts.Fz())))))
            {
                practice.Eventi.Add(
                new CaseEvent
                {
                    Data = oldEvent.Data,
                    Descrizione = oldEvent.Descrizione,
                    PrimaVista = oldEvent.PrimaVista
                });
            }
        }
    }
    /// <summary>
    /// Adds an event for each document dated strictly after the latest known date and returns how
    /// many were added. The latest known date is the newest event day up to today, ignoring events
    /// this class built, together with the deposit date. Example: events on March 1 and April 3
    /// plus a deposit on February 1 give April 3, so a document of April 3 is skipped and one of
    /// April 4 is added. With no dates at all nothing is added and 0 is returned.
    /// </summary>
    public static int ImportDepositEvents(CaseFile practice, IEnumerable<Document> documents)
    {
        // Leaving out imported events keeps earlier imports from raising the threshold, and
        // leaving out future dates keeps a scheduled event from hiding documents already filed.
        var dates = practice.Eventi
            .Where(e => !e.Descrizione.EndsWith(Resources2.Texts.Fz()))
            .Select(e => e.Giorno)
            .OfType<DateTime>()
            .Where(d => d <= DateTime.Today)
            .ToList()
            ;
        if (DateParser.ParseDay(practice.Depositato) is { } deposited)
        {
            dates.Add(deposited);
        }

        if (dates.Count == 0)
        {
            return 0;
        }

        var latest = dates.Max();
        var added = 0;
        foreach (var document in documents)
        {
            if (DateParser.ParseDay(document.Data) is not { } documentDate || documentDate <= latest)
            {
                continue;
            }

            var type = document.Tipo.Trim();
            // A trimmed party equal to the E text is written as the Fy text instead.
            var party = document.Parte.Trim() == Resources2.Texts.E() ? Resources2.Texts.Fy() : document.Parte.Trim();
            var description = $"{Resources2.Texts.FZ()}{type}{Resources2.Texts.BT()}{party}{Resources2.Texts.Fz()}";
            // Duplicate check: an event on the same Data with the same description, or any event
            // there starting with the FZ text plus this type, ignoring case. A second document of
            // the same type and day but another party is therefore not added.
            if (!practice.Eventi.Any(
                e => e.Data == document.Data
                    && (e.Descrizione == description
                        || e.Descrizione.StartsWith(
                            Resources2.Texts.FZ() + type, StringComparison.OrdinalIgnoreCase)))
            )
            {
                practice.Eventi.Add(
                new CaseEvent
                {
                    Data = document.Data,
                    Descrizione = description
                });
                added++;
            }
        }

        return added;
    }
    /// <summary>
    /// Unlike ImportDepositEvents, the date bound is inclusive and only types matching the tracked
    /// pattern count. Duplicates are judged only by same Data and the FZ-plus-type prefix. Returns
    /// the number of events added.
    /// </summary>
    public static int ImportTypedEventsSince(CaseFile practice, IEnumerable<Document> documents, DateTime since)
    {
        var added = 0;
        foreach (var document in documents)
        {
            if (DateParser.ParseDay(document.Data) is not { } documentDate || documentDate < since)
            {
                continue;
            }

            if (!TrackedDocumentTypePattern.IsMatch(document.Tipo))
            {
                continue;
            }

            var type = document.Tipo.Trim();
            if (!practice.Eventi.Any(
                e => e.Data == document.Data
                    && e.Descrizione.StartsWith(
                        Resources2.Texts.FZ() + type, StringComparison.OrdinalIgnoreCase))
            )
            {
                practice.Eventi.Add(new CaseEvent
                {
                    Data = document.Data,
                    Descrizione =
                    $"{Resources2.Texts.FZ()}{type}{Resources2.Texts.BT()}{(document.Parte.Trim() == Resources2.Texts.E() ? Resources2.Texts.Fy() : document.Parte.Trim())}{Resources2.Texts.Fz()}"
                });
                added++;
            }
        }

        return added;
    }
    private async Task<int> ProcessPracticesAsync(
        IEnumerable<CaseFile> practices,
        List<CaseSummary> courts, IProgress<DownloadProgress> progress, List<string> warnings, CancellationToken token, bool force = false)
    {
        // One reference day is used for every case, so selection does not shift if the run passes
        // midnight.
        var today = DateTime.Today;
        // Keeps every case when forced, else cases with a nearest-event distance of 40 or less or
        // a "since" date; takes at most 40, those with a "since" date first, then nearest first.
        var selected = practices.Select(p => (p, GetLatestValidEventDate(p, today), GetDaysToNearestEvent(p, today)))
            .Where(
                x => force || (x.Item3.HasValue
                        && x.Item3.Value <= 40) || x.Item2 != null)
            .OrderBy(
                x => x.Item2 == null ? 1 : 0)
            .ThenBy(
                x =>
                        x.Item3 ?? 999)
            .Take(MaxPracticesPerRun)
            .Select(x => (x.p, x.Item2))
            .ToList()
            ;
        if (selected.Count == 0)
        {
            return 0;
        }

        // A single DocumentService over the shared session opens every selected case in turn.
        var documentService = new DocumentService(this.session);
        var added = 0;
        var index = 0;
        var failures = 0;
        // For each case, the loop finds the court by name, opens the folder, reads its documents
        // and imports events into the CaseFile in place. The caller's objects therefore carry the
        // new events.
        foreach (var (practice, lastDate) in selected)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }

            index++;
            progress.Report(new DownloadProgress(0, 0,
                $"{Resources2.Texts.NE()}{index}{Resources2.Texts.DI()}{selected.Count}{Resources2.Texts.bX()}{practice.Rg}{Resources2.Texts.bx()}"));
            // A failure on one case is counted and reported, and the loop moves on; cancellation
            // ends the loop without counting a failure.
            try
            {
                // A case whose court name is missing from courts throws here and counts as a
                // failure.
                var court = courts.FirstOrDefault(c => c.Nome == practice.Corte)
                    ?? throw new InvalidOperationException(Resources2.Texts.Ne() + practice.Corte);
                await documentService.ApriFascicoloAsync(court.Regione, court.CodCom, practice.Numero, practice.Anno,
                    message => progress.Report(new DownloadProgress(0, 0, message)), token);
                var documents = await documentService.GetDocumentsAsync();
                // Typed import runs only for cases with a "since" date; deposit import runs for
                // every selected case.
                if (lastDate is { } since)
                {
                    added += ImportTypedEventsSince(practice, documents, since);
                }

                added += ImportDepositEvents(practice, documents);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                failures++;
                ErrorReporter.ReportException(Resources2.Texts.NF(), ex, false);
            }

            // The pause follows every case, failed or not, and takes no token, so cancellation is
            // noticed at the next loop check.
            await Task.Delay(1500);
        }

        if (failures > 0)
        {
            // Failures go into the caller's warnings list, not into the return value.
            warnings.Add($"{Resources2.Texts.Nf()}{failures}{Resources2.Texts.NG()}");
        }

        return added;
    }

    /// <summary>
    /// Order of work: wait for the session, load stored cases and courts, choose courts, list and
    /// fetch per court, and carry events over. Then process documents, diff and update news, and
    /// save cases and the court index. The report is written to a file and returned.
    /// </summary>
    public async Task<string> RunUpdateAsync(
        PttConsultazione.Ptt.ModoAggiornamento mode,
        string corteScelta,
        IProgress<DownloadProgress> progress,
        CancellationToken token)
    {
        progress.Report(new DownloadProgress(0, 0, Resources2.Texts.NH()));
        if (!await client.WaitForSession())
        {
            throw new InvalidOperationException(Resources2.Texts.Ng());
        }

        var stored = JsonStorage.LoadEntries();
        var courts = JsonStorage.LoadRecords();
        if (courts.Count == 0)
        {
            // The court list is searched remotely only when the cache is empty, and is saved for
            // later runs.
            courts = await client.SearchAll(
                new Progress<string>(message => progress.Report(new DownloadProgress(0, 0, message))), token);
            JsonStorage.SaveRecords(courts);
        }

        var courtIndex = JsonStorage.LoadCourtIndex();

        List<CaseSummary> selected;
        string scope;
        // UnaCorte with a name keeps only that court; an unknown name leaves the list empty and
        // the run throws below. Completo, or an index with no complete run recorded, takes every
        // court.
        if (mode == PttConsultazione.Ptt.ModoAggiornamento.UnaCorte && !string.IsNullOrEmpty(corteScelta))
        {
            selected = courts.Where(c => c.Nome == corteScelta).ToList();
            scope = corteScelta;
        }
        else if (mode == PttConsultazione.Ptt.ModoAggiornamento.Completo
            || string.IsNullOrEmpty(courtIndex.UltimaCompleta))
        {
            selected = courts;
            scope = Resources2.Texts.Nh();
        }
        else
        {
            // Incremental mode keeps courts that already have stored cases, plus others due for
            // refresh. A court with no read time in the index passes null, which fails to parse,
            // so it is always due.
            var knownCourts = stored.Select(p => p.Corte).ToHashSet();
            selected = courts.Where(c => knownCourts.Contains(c.Nome)
                || IsDueForRefresh(c.Nome, courtIndex.Corti.TryGetValue(c.Nome, out var readAt) ? readAt : null)).ToList();
            var newCount = selected.Count(c => !knownCourts.Contains(c.Nome));
            scope = newCount <= 0
                   ? Resources2.Texts.NI()
                   : $"{Resources2.Texts.Ni()}{newCount}{Resources2.Texts.NJ()}";
        }

        // Keys join court, number and year. Keys held by more than one stored case are dropped, so
        // an ambiguous case is never reused or used as a previous copy.
        var previousByKey = stored
            .GroupBy(p => $"{p.Corte}{Resources2.Texts.fL()}{p.Numero}{Resources2.Texts.IL()}{p.Anno}")
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());
        var reusedKeys = new HashSet<string>();
        if (selected.Count == 0)
        {
            throw new InvalidOperationException(Resources2.Texts.Nj());
        }

        var results = new List<CaseFile>();
        var completedCourts = new HashSet<string>();
        var newCourts = new HashSet<string>();
        var warnings = new List<string>();
        var position = 0;
        foreach (var court in selected)
        {
            if (token.IsCancellationRequested)
            {
                warnings.Add(Resources2.Texts.NK());
                break;
            }

            position++;
            progress.Report(new DownloadProgress(position - 1, selected.Count, court.Nome));
            // Holds the first line of the last exception message for the warning written when both
            // attempts fail.
            string? lastError = Resources2.Texts.E();
            var done = false;
            var sessionLost = false;
            // At most two attempts per court. After an error, a lost login stops the whole run;
            // otherwise it waits 3 s and retries from scratch.
            for (var attempt = 1; attempt <= 2 && !done; attempt++)
            {
                try
                {
                    var found = await client.SearchCases(court);
                    // For courts whose name starts with the Nd text, it drops listed cases whose
                    // number and year already appear in a kL-register case. That case must belong
                    // to another court of the same region, either fetched in this run or stored.
                    if (court.Nome.StartsWith(Resources2.Texts.Nd()))
                    {
                        var sameRegionCourts = courts
                            .Where(c => c.Regione == court.Regione && !c.Nome.StartsWith(Resources2.Texts.Nd()))
                            .Select(c => c.Nome).ToHashSet();
                        var alreadyKnown = results.Concat(stored)
                            .Where(p => sameRegionCourts.Contains(p.Corte) && p.Registro == Resources2.Texts.kL())
                            .Select(p => p.Numero + Resources2.Texts.IL() + p.Anno).ToHashSet();
                        found = found.Where(c => !alreadyKnown.Contains(c.Numero + Resources2.Texts.IL() + c.Anno)).ToList();
                    }

                    var fetched = new List<CaseFile>();
                    var cachedKeys = new List<string>();
                    var toFetch = new List<ControversySummary>();
                    foreach (var summary in found)
                    {
                        // A stored case is reused without a detail fetch only in Automatico mode, only
                        // when it is pending with nothing in the last 90 days, and only when it is
                        // not on its refresh slot. Its summary fields are still refreshed.
                        if (mode == PttConsultazione.Ptt.ModoAggiornamento.Automatico
                         && previousByKey.TryGetValue($"{court.Nome}{Resources2.Texts.fL()}{summary.Numero}{Resources2.Texts.IL()}{summary.Anno}", out var cached)
                         && IsStaleForNinetyDays(cached, DateTime.Today)
                         && !IsDueForRefresh(cached.Chiave, cached.Aggiornato))
                        {
                            // A reused case still takes the listing's current type and parties, so
                            // the report shows fresh summary data without a detail fetch.
                            cached.Tipo = summary.Tipo;
                            cached.Proponente = summary.Proponente;
                            cached.Resistente = summary.Resistente;
                            cached.Parti = summary.Proponente + Resources2.Texts.Iq() + summary.Resistente;
                            fetched.Add(cached);
                            cachedKeys.Add(cached.Chiave);
                        }
                        else
                        {
                            toFetch.Add(summary);
                        }
                    }

                    // Details are fetched two at a time with a cancellable 300 ms pause before
                    // each batch. The progress text shows the batch's upper end: 5 cases report
                    // 2/5, 4/5, then 5/5.
                    for (var offset = 0;
                        offset < toFetch.Count;
                        offset += 2)
                    {
                        token.ThrowIfCancellationRequested();
                        progress.Report(new DownloadProgress(position - 1,
                            selected.Count,
                            $"{court.Nome}{Resources2.Texts.BT()}{Math.Min(offset + 2, toFetch.Count)}{Resources2.Texts.DI()}{toFetch.Count}"));
                        await Task.Delay(300, token);
                        var details = await client.FetchDetails(court, toFetch.Skip(offset).Take(2).ToList());
                        fetched.AddRange(details);
                    }

                    // Results are merged only after the whole court succeeds, so a failed
                    // attempt's partial list is discarded.
                    reusedKeys.UnionWith(cachedKeys);
                    results.AddRange(fetched);
                    completedCourts.Add(court.Nome);
                    // A court with no read time before this run counts as new; the check must come
                    // before the timestamp is written.
                    if (!courtIndex.Corti.ContainsKey(court.Nome))
                    {
                        newCourts.Add(court.Nome);
                    }

                    courtIndex.Corti[court.Nome] = DateTime.Now.ToString(
                        Resources2.Texts.EW())
                        ;
                    done = true;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message.Split('\n')[0];
                    ErrorReporter.ReportException($"{Resources2.Texts.Nk()}{attempt}{Resources2.Texts.bx()}", ex, false);
                    if (!await client.IsLoggedIn())
                    {
                        sessionLost = true;
                        break;
                    }

                    await Task.Delay(3000);
                }
            }

            // Once the session is lost, the remaining courts are not tried.
            if (sessionLost)
            {
                warnings.Add(
                    $"{Resources2.Texts.NL()}{court.Nome}{Resources2.Texts.Nl()}");
                break;
            }

            if (!done && !token.IsCancellationRequested)
            {
                warnings.Add($"{court.Nome}{Resources2.Texts.NM()}{lastError}{Resources2.Texts.Nm()}")
                    ;
            }

            await Task.Delay(300);
        }

        // Reused cases keep their stored events, so only fetched copies need events carried over
        // from their previous copy.
        var freshlyFetched = results.Where(p => !reusedKeys.Contains(p.Chiave))
            .ToList()
            ;
        foreach (var practice in freshlyFetched)
        {
            CopyMissingManualEvents(practice, previousByKey.GetValueOrDefault(
                $"{practice.Corte}{Resources2.Texts.fL()}{practice.Numero}{Resources2.Texts.IL()}{practice.Anno}"))
                ;
        }

        // Document processing is skipped after cancellation or when any warning starts with the ND
        // text. Cases from newly indexed courts are left out of it.
        if (!token.IsCancellationRequested
                && !warnings.Any(
                    w => w.StartsWith(Resources2.Texts.ND())))
        {
            await this.ProcessPracticesAsync(
                freshlyFetched.Where(
                    p => !newCourts.Contains(p.Corte)),
                courts,
                progress,
                warnings,
                token);
        }

        progress.Report(new DownloadProgress(selected.Count, selected.Count, Resources2.Texts.NN()));
        // Only stored cases of completed courts take part in the diff, so courts that failed do
        // not appear as losing all their cases.
        var previousOfCompleted = stored.Where(
            p => completedCourts.Contains(p.Corte)).ToList()
            ;
        var news = CaseDiffer.Diff(previousOfCompleted, results.Where(
                     p => !newCourts.Contains(p.Corte)));
        var newCourtKeys = results
            .Where(p => newCourts.Contains(p.Corte))
            .Select(p => p.Chiave)
            .ToHashSet();
        CaseDiffer.UpdateNews(previousOfCompleted, results.Where(
            p => !reusedKeys.Contains(p.Chiave)), newCourtKeys);
        if (newCourts.Count > 0)
        {
            warnings.Add(
                $"{Resources2.Texts.Nn()}{newCourts.Count}{Resources2.Texts.NO()}{newCourtKeys.Count}{Resources2.Texts.No()}")
                ;
        }

        // Stored cases of courts not completed are kept unchanged, and completed courts are
        // replaced by this run's results. A case missing from a completed court's listing is
        // therefore dropped.
        JsonStorage.SaveEntries(Enumerable.Concat(
            stored.Where(p => !completedCourts.Contains(p.Corte)), results).ToList());
        // A complete run is recorded only outside UnaCorte mode and when every court was
        // completed, judged by matching counts.
        if (mode != PttConsultazione.Ptt.ModoAggiornamento.UnaCorte
            && completedCourts.Count == courts.Count)
        {
            courtIndex.UltimaCompleta = DateTime.Now.ToString(Resources2.Texts.EW())
                ;
        }

        JsonStorage.SaveCourtIndex(courtIndex);

        string reusedNote;
        if (reusedKeys.Count > 0)
        {
            reusedNote = $"{Resources2.Texts.NP()}{reusedKeys.Count}";
        }
        else
        {
            reusedNote = Resources2.Texts.E();
        }

        var header = $"{Resources2.Texts.Np()}{selected.Count}{Resources2.Texts.NQ()}{scope}{reusedNote}{Resources2.Texts.cW()}";
        // The fetched count excludes reused cases.
        var report = header + CaseDiffer.BuildReport(news, results.Count - reusedKeys.Count, warnings);
        JsonStorage.WriteTimestampedFile(report);
        return report;
    }

    /// <summary>
    /// True only for a case whose state matches the pending pattern and whose event days and
    /// deposit date all lie more than 90 days before minDate. Example: minDate June 10 and latest
    /// date March 10 (92 days) gives true; March 15 (87 days) gives false. No dates, or any date on
    /// or after minDate, gives false.
    /// </summary>
    public static bool IsStaleForNinetyDays(CaseFile practice, DateTime minDate)
    {
        if (!PendingStatePattern.IsMatch(practice.Stato))
        {
            return false;
        }

        var dates = practice.Eventi.Select(
            e => e.Giorno).Append(DateParser.ParseDay(practice.Depositato)).OfType<DateTime>()
            .ToList()
            ;
        if (dates.Count == 0 || dates.Any(
            d => d >= minDate))
        {
            return false;
        }

        return (minDate - dates.Max()).TotalDays > 90;
    }

    /// <summary>
    /// Due when the read time is missing, unparsable or at least 7 days old. Otherwise it is due
    /// only on the day whose count since 2000-01-01, modulo 7, equals the key's slot. Example: on
    /// 2000-01-10 the count is 9, giving 2, so keys with slot 2 are due. Each key is thus refreshed
    /// at least weekly, with different keys spread over different weekdays.
    /// </summary>
    public static bool IsDueForRefresh(string key, string? lettoIl, DateTime? now = null)
    {
        var current = now ?? DateTime.Now;
        if (!DateTime.TryParse(lettoIl, out var readAt) || (current - readAt).TotalDays >= 7)
        {
            return true;
        }

        return CourtSynchronizer.ComputeWeekSlot(key) ==
                ((current.Date - new DateTime(
                    2000, 1, 1))
                    .Days % 7);
    }

    public static int ComputeWeekSlot(string key)
    {
        // FNV-1a style hash over the UTF-16 characters; multiplication wraps in 32 bits in the
        // default unchecked context. The result modulo 7 always lies in 0 to 6 and is stable for a
        // given key.
        var hash = 2166136261u;
        foreach (var character in key)
        {
            hash ^= character;
            hash *= 16777619u;
        }

        return (int)(hash % 7u)
            ;
    }
    /// <summary>
    /// Refreshes one case. If the court's listing no longer has the number and year, the diff runs
    /// against an empty set and nothing is saved. Otherwise it fetches the detail, carries events
    /// over and forces document processing. It then diffs, updates news and replaces the stored
    /// entry with the same Chiave.
    /// </summary>
    public async Task<string> SyncPracticeAsync(CaseFile practice, IProgress<DownloadProgress> progress, CancellationToken token)
    {
        progress.Report(new DownloadProgress(0, 0, Resources2.Texts.NH()));
        if (!await client.WaitForSession())
        {
            throw new InvalidOperationException(Resources2.Texts.Ng());
        }

        var courts = await this.LoadCourtsAsync(progress, token);
        var court = courts.FirstOrDefault(c => c.Nome == practice.Corte)
            ?? throw new InvalidOperationException(
                $"{Resources2.Texts.mA()}{practice.Corte}");
        progress.Report(new DownloadProgress(0,
            0, $"{Resources2.Texts.Np()}{practice.Rg}{Resources2.Texts.mH()}"));
        var stored = JsonStorage.LoadEntries();
        var previous = stored.Where(p => p.Chiave ==
            practice.Chiave).ToList();
        var summaries = await this.client.SearchCases(court);
        var summary = summaries.FirstOrDefault(c => c.Numero ==
            practice.Numero && c.Anno == practice.Anno);
        List<CourtItem> news;
        if (summary == null)
        {
            news = CaseDiffer.Diff(previous, Array.Empty<CaseFile>());
        }
        else
        {
            var updated = await this.client.FetchDetail(court, summary);
            CopyMissingManualEvents(updated, previous.FirstOrDefault()
                )
                ;
            // The first LoadCourtsAsync call saved the list when the cache was empty, so this call
            // reads from the cache.
            var refreshedCourts = await this.LoadCourtsAsync(progress, token);
            // Forcing skips the selection filter, and warnings go to a throwaway list, so document
            // failures do not appear in this report.
            await this.ProcessPracticesAsync(new[] { updated }, refreshedCourts, progress, [], token, true);
            news = CaseDiffer.Diff(previous, [ updated
                ])
                ;
            CaseDiffer.UpdateNews(previous, [updated], new HashSet<string>());
            JsonStorage.SaveEntries(stored.Where(p => p.Chiave != practice.Chiave
                ).Append(updated).ToList()
                )
                ;
        }

        var report = CaseDiffer.BuildReport(news, summary != null
                   ? 1 : 0, Array.Empty<string>());
        JsonStorage.WriteTimestampedFile(report);
        return report;
    }

    /// <summary>
    /// Returns cached courts when any exist. Otherwise it waits for the session, searches every
    /// court and saves the list, so later calls read from the cache.
    /// </summary>
    public async Task<List<CaseSummary>> LoadCourtsAsync(IProgress<DownloadProgress> progress, CancellationToken token)
    {
        var cached = JsonStorage.LoadRecords();
        if (cached.Count > 0)
        {
            return cached;
        }

        if (!await client.WaitForSession())
        {
            throw new InvalidOperationException(Resources2.Texts.Ng());
        }

        var courts = await client.SearchAll(
            new Progress<string>(message => progress.Report(new DownloadProgress(0, 0, message))), token);
        JsonStorage.SaveRecords(courts);
        return courts;
    }
}
