/*
 * Collects error reports in a local data folder and sends them in batches to a web service.
 * Configure supplies the folder, the service address and the header values, and has to run first.
 * Each report is sanitized, appended to a readable log, and added as one JSON line to a queue file
 * that keeps only the newest 500 lines; then an upload pass starts. QueueLock guards every read
 * and rewrite of the queue, and UploadLock lets only one upload pass run at a time.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Texts = Resources2.Texts;

namespace App.Resources;
public static class ErrorReporter
{
    private const int MaxQueuedEntries = 500;
    private static string FileLog => Path.Combine(dataFolder, Texts.kT());
    private static string FileCoda => Path.Combine(dataFolder, Texts.kt());
    private static string appName = Texts.E();
    private static string build = Texts.E();
    private static string serviceUrl = Texts.E();
    private static string dataFolder = Texts.E();
    private static Func<string> tokenProvider = () => Texts.E();
    private static Func<string> folderInfoProvider = () => Texts.E();
    /// <summary>
    /// This client is shared by every upload. A request taking longer than 20 seconds throws and
    /// ends the current pass, leaving the queue as it was.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// It is taken with a zero timeout, so a second caller finds it held and returns at once
    /// instead of waiting behind the running pass.
    /// </summary>
    private static readonly SemaphoreSlim UploadLock = new(1, 1);
    private static readonly object QueueLock = new();
    private static readonly Regex PathPattern = new(Texts.kZ(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UserNamePattern = new(Texts.kz(), RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(Texts.LA(), RegexOptions.Compiled);
    private static readonly Regex FileNamePattern = new(Texts.La(), RegexOptions.Compiled);
    private static readonly Regex CaseFilePattern = new(Texts.LB(), RegexOptions.Compiled);
    public static void Configure(
        string name,
        string buildNumber,
        string url,
        string folder,
        Func<string> token,
        Func<string> folderInfo)
    {
        appName = name;
        build = buildNumber;
        serviceUrl = url.TrimEnd('/');
        dataFolder = folder;
        tokenProvider = token;
        folderInfoProvider = folderInfo;
    }
    public static void Install(Action<Exception>? mostra = null)
    {
        // Sends exceptions on the Windows Forms UI thread to ThreadException. The mode has to be
        // set before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => { ReportException(Texts.pO(), e.Exception, false); mostra?.Invoke(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => { if (e.ExceptionObject is Exception x) ReportException(Texts.pm(), x, true); };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ReportException(Texts.pN(), e.Exception, false);
            // Marking the exception observed keeps it from being escalated further once it has
            // been reported.
            e.SetObserved();
        };
    }
    public static void ReportException(
        string title,
        Exception exception,
        bool wait = false)
    {
        // A single wrapped exception is unwrapped so that its own type and message are reported.
        // An aggregate with several inner exceptions is kept whole, and its text lists them all.
        var inner = exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1
            ? aggregate.InnerExceptions[0] : exception;
        WriteReport(title, inner.Message, inner.GetType().Name, inner.ToString(), wait);
    }
    public static void WriteReport(
        string title,
        string message,
        string type = "Segnalazione",
        string? dettaglio = null,
        bool wait = false)
    {
        // Returns without writing while dataFolder still holds its initial value, that is, before
        // Configure has set it.
        if (dataFolder == Texts.E()) return;
        try
        {
            var entry = new Dictionary<string, string?>
            {
                [Texts.kU()] = DateTime.Now.ToString(Texts.EW()),
                [Texts.IT()] = Sanitize(type),
                [Texts.ku()] = Sanitize(title),
                [Texts.kV()] = Sanitize(message),
                [Texts.kv()] = Sanitize(Truncate(dettaglio ?? Texts.E(), 6000)),
            };
            Task upload;
            lock (QueueLock)
            {
                Directory.CreateDirectory(dataFolder);
                File.AppendAllText(FileLog,
                    $"{entry[Texts.kU()]}{Texts.fG()}{entry[Texts.ku()]}{Texts.kW()}{entry[Texts.IT()]}{Texts.Dx()}{entry[Texts.kV()]}{Texts.k()}" +
                    (entry[Texts.kv()] != Texts.E() ? entry[Texts.kv()] + Texts.k() : Texts.E()) + Texts.k());
                var lines = File.Exists(FileCoda) ? File.ReadAllLines(FileCoda).ToList() : new();
                lines.Add(JsonSerializer.Serialize(entry));
                // Keeps only the newest MaxQueuedEntries lines: with 503 lines, the first 3 are
                // skipped.
                File.WriteAllLines(FileCoda, lines.Skip(Math.Max(0, lines.Count - MaxQueuedEntries)));
            }
            // If a pass is already running, this call returns at once, and that pass picks up the
            // new line when it rereads the queue.
            upload = UploadPendingAsync();
            // Waits at most five seconds. Any failure in reporting is swallowed below, so it never
            // reaches the caller.
            if (wait) upload.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
    }
    public static async Task UploadPendingAsync()
    {
        // Nothing is sent while serviceUrl still holds its initial value, and the queue stays on
        // disk for a later pass.
        if (serviceUrl != Texts.E() && await UploadLock.WaitAsync(0).ConfigureAwait(false))
        {
            try
            {
                while (true)
                {
                    List<string> pending;
                    lock (QueueLock)
                        pending = File.Exists(FileCoda)
                            ? File.ReadAllLines(FileCoda).Where(line => line.Trim() != Texts.E()).ToList()
                            : new();
                    if (pending.Count == 0) break;
                    // Sends at most 20 entries per request: a queue of 45 goes out as 20, 20 and
                    // 5, rereading the file before each batch.
                    var batch = pending.Take(20).ToList();
                    var payload = new Dictionary<string, object?>
                    {
                        [Texts.Gs()] = appName,
                        [Texts.MU()] = build,
                        [Texts.po()] = Environment.OSVersion.VersionString +
                            (Environment.Is64BitOperatingSystem ? Texts.pP() : Texts.E()),
                        [Texts.GT()] = folderInfoProvider(),
                        // A line cut short by a crash is left out of the payload, and leaves the
                        // queue with its batch.
                        [Texts.pp()] = batch.Select(line => { try { return JsonSerializer.Deserialize<Dictionary<string, string?>>(line); } catch (JsonException) { return null; } }).Where(entry => entry != null).ToList(),
                    };
                    var request = new HttpRequestMessage(HttpMethod.Post, serviceUrl + Texts.pQ())
                    {
                        Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, Texts.oL()),
                    };
                    request.Headers.UserAgent.ParseAdd(appName.Replace(Texts.bA(), Texts.E()) + Texts.IL() + build);
                    var token = tokenProvider();
                    // The Authorization header is added only when the provider returns a non-empty
                    // token.
                    if (token != null && token.Length > 0)
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Texts.oK(), token);
                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        // A refused request stops the pass and keeps the batch queued for the next
                        // report or call.
                        if (!response.IsSuccessStatusCode) break;
                        lock (QueueLock)
                        {
                            var remaining = File.Exists(FileCoda)
                                ? File.ReadAllLines(FileCoda).Where(line => line.Trim() != Texts.E()).ToList()
                                : new();
                            // The sent lines are removed one by one, wherever they stand now: a
                            // report written during the request may have trimmed the head, and
                            // entries appended meanwhile survive.
                            foreach (var line in batch) remaining.Remove(line);
                            File.WriteAllLines(FileCoda, remaining);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                UploadLock.Release();
            }
        }
    }
    /// <summary>
    /// Cuts text longer than maxLength and appends a marker: 6500 characters become the first 6000
    /// plus the marker.
    /// </summary>
    private static string Truncate(string text, int maxLength) => text.Length <= maxLength ? text : text.Substring(0, maxLength) + Texts.kw();
    /// <summary>
    /// Replaces matches for paths, user names, file names, e-mail addresses and case files with
    /// placeholders, in that order, so each pattern runs on the text left by the ones before.
    /// </summary>
    public static string Sanitize(string testo)
    {
        if (string.IsNullOrEmpty(testo)) return Texts.E();
        var result = PathPattern.Replace(testo, Texts.kX());
        result = UserNamePattern.Replace(result, Texts.kx());
        result = FileNamePattern.Replace(result, match =>
        {
            string prefix = Texts.pn();
            string extension = Path.GetExtension(match.Value.TrimEnd());
            // A file name keeps its extension only when the extension is 2 to 5 characters
            // including the dot: .pdf is kept, while a bare dot or .backup is dropped.
            string suffix = extension is { Length: > 1 and < 6 } ? Texts.bA() + extension : Texts.E();
            return prefix + suffix + Texts.Ei();
        });
        result = EmailPattern.Replace(result, Texts.kY());
        result = CaseFilePattern.Replace(result, Texts.ky());
        return result;
    }
}
