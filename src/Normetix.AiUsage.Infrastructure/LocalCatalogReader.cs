/*
 * Collects read-only metadata about conversation threads and schedules from a local data
 * directory, and fills gaps in the caller's thread list without overwriting values it already
 * holds. ReadAsync moves the work onto the thread pool. Read then deduplicates the threads, reads
 * two fixed SQLite files for thread fields and turn aggregates, scans a sqlite folder for schedule
 * and run tables, and finally parses one TOML manifest per schedule folder. MergeSchedule joins
 * database and manifest rows for the same schedule, using their update times to settle conflicts.
 * Missing, malformed or over-limit sources mostly become deduplicated notes rather than
 * exceptions, and every database read runs on a read-only connection with a time budget and row
 * caps.
 */
using Microsoft.Data.Sqlite;
using Normetix.AiUsage.Core;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Normetix.AiUsage.Infrastructure;

/// <summary>
/// Reads bounded, read-only local metadata about Codex conversations and the
/// local schedule/automation catalogue without application-specific side effects.
/// </summary>
public sealed class LocalCatalogReader
{
    /// <summary>
    /// Initialises the SQLite native bundle once per process; Read touches Value before opening any
    /// connection. Lazy's default thread-safe mode keeps concurrent readers from initialising it
    /// twice.
    /// </summary>
    private static readonly Lazy<bool> SqliteReady = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });
    /// <summary>
    /// Only these top-level manifest keys are captured. Other keys are still scanned for syntax,
    /// but their values are never stored.
    /// </summary>
    private static readonly HashSet<string> TomlAllowlist = new(StringComparer.Ordinal) { "version", "id", "kind", "name", "status", "rrule", "model", "cwd", "cwds", "destination", "target_thread_id", "updated_at" };
    private const int BatchSize = 200;
    /// <summary>
    /// Row cap for each schedule or run query. Queries ask for one extra row so that reaching the
    /// cap can be detected and noted.
    /// </summary>
    private const int MaximumCatalogRows = 20_000;
    /// <summary>
    /// Cap on schedule databases opened from the sqlite folder. One extra file is listed so an
    /// overflow can be detected.
    /// </summary>
    private const int MaximumDatabases = 16;
    /// <summary>
    /// Cap on manifest folders examined, detected the same way by listing one extra entry.
    /// </summary>
    private const int MaximumManifests = 2_048;
    /// <summary>
    /// Character cap on any text column or accumulated manifest value. Longer values are treated as
    /// absent, or make the manifest fail to parse.
    /// </summary>
    private const int MaximumMetadataLength = 16 * 1024;
    /// <summary>
    /// Size cap for a manifest, checked against the file length before opening and against the
    /// running line count while reading.
    /// </summary>
    private const long MaximumManifestBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Note attached to token counters read from the local threads table, both in each counter's
    /// origin and in the result notes.
    /// </summary>
    private const string CounterNote = "\u200Fاین مقدار فقط شمارندهٔ ذخیره\u200cشدهٔ محلی است و ممکن است سابقهٔ به\u200cارث\u200cرسیده را شامل شود؛ پوشش حساب، ارائه\u200cدهنده و سهمیهٔ اشتراک از آن مشخص نمی\u200cشود. صفرِ ذخیره\u200cشده نیز تأیید نبود مصرف نیست.";
    /// <summary>
    /// Note appended to each thread enriched with turn aggregates, and added once to the result
    /// notes.
    /// </summary>
    private const string ProjectionNote = "\u200Fعنوان فقط از فرادادهٔ عنوان بازیابی می\u200cشود. تعداد و وضعیت نوبت\u200cها و میانگین مدت از ستون\u200cهای عددی و وضعیتی محاسبه می\u200cشوند؛ متن پیام، پیش\u200cنمایش و جزئیات خطا خوانده نمی\u200cشود و کامل\u200cبودن تاریخچه تأیید نشده است.";
    /// <summary>
    /// Seeds the result notes on every call and begins every schedule's coverage note.
    /// </summary>
    private const string ScheduleCoverage = "\u200Fپوشش فقط شامل زمان\u200cبندی\u200cهای ذخیره\u200cشدهٔ همین برنامه و همین میزبان است؛ زمان\u200cبندی\u200cهای وب، ابر و سایر میزبان\u200cها در دسترس نیستند.";
    /// <summary>
    /// Used as the origin note of every run record and appended to every schedule's coverage note.
    /// </summary>
    private const string RunCoverage = "\u200Fاین ردیف با شناسهٔ پایدار گفتگو به زمان\u200cبندی متصل است؛ شناسهٔ مستقل اجرا، نوبت، زمان شروع و پایان و مصرف دقیق اجرا در ساختار محلی موجود ثبت نشده\u200cاند. مجموع مصرف گفتگو به این اجرا نسبت داده نمی\u200cشود.";

    /// <summary>
    /// Intermediate schedule record that is merged across databases and manifests before being
    /// turned into ScheduleInfo. Kind and TargetThreadId come only from manifests, and PreviousRun
    /// and NextRun only from databases.
    /// </summary>
    private sealed class ScheduleMetadata
    {
        public required string Id { get; init; }
        public string? Title { get; init; }
        public string? Status { get; init; }
        public string? Recurrence { get; init; }
        public string? Model { get; init; }
        public string? Project { get; init; }
        public string? Destination { get; init; }
        public string? Kind { get; init; }
        public string? TargetThreadId { get; init; }
        public DateTimeOffset? PreviousRun { get; init; }
        public DateTimeOffset? NextRun { get; init; }
        /// <summary>
        /// Drives MergeSchedule: a row replaces or overrides an existing one only when this value
        /// is strictly later, or when the existing row has none.
        /// </summary>
        public DateTimeOffset? UpdatedAt { get; init; }
        /// <summary>
        /// Set once a manifest row wins over an older database row, and kept through later merges.
        /// Read then hides NextRun because it comes from the older database view.
        /// </summary>
        public bool IsManifestNewer { get; init; }
    }

    /// <summary>
    /// Runs the synchronous Read on the thread pool. A null thread list throws before any task
    /// starts. A null codexHome makes GetFullPath throw ArgumentNullException, which Read catches
    /// as an ArgumentException and turns into an empty result with a note.
    /// </summary>
    public Task<LocalCatalogResult> ReadAsync(string codexHome, IReadOnlyList<ThreadInfo> threads, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(threads);
        return Task.Run(() => Read(codexHome, threads, ct), ct);
    }

    /// <summary>
    /// Steps run in a fixed order. Threads are deduplicated first, thread metadata is read before
    /// turn counts, and schedule databases are read before manifests so that manifest rows merge
    /// over database rows. The result is assembled last. Cancellation surfaces as
    /// OperationCanceledException rather than as a note.
    /// </summary>
    private static LocalCatalogResult Read(string codexHome, IReadOnlyList<ThreadInfo> input, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A set, so a note raised once per row or per file appears only once however often it is
        // hit.
        var notes = new HashSet<string>(StringComparer.Ordinal) { ScheduleCoverage };
        // Drops blank ids and keeps, for each id, the row with the latest UpdatedAt. On ties the
        // earliest input row survives, because LINQ ordering is stable. For example, three rows (A
        // at t1, A at t2, blank) become one entry: A at t2.
        var threads = input.Where(t => !string.IsNullOrWhiteSpace(t.Id)).GroupBy(t => t.Id, StringComparer.Ordinal).Select(g => g.OrderByDescending(t => t.UpdatedAt).First()).ToDictionary(t => t.Id, StringComparer.Ordinal);
        // Fires whenever any row was dropped, whether as a duplicate or for lacking an id; the two
        // causes share one note.
        if (threads.Count != input.Count) notes.Add("\u200Fردیف\u200cهای تکراری گفتگو فقط با شناسهٔ پایدار یکسان\u200cسازی شدند؛ ردیف بدون شناسه پذیرفته نشد.");

        string root;
        // Exceptions from an invalid path are turned into an empty result. The thread list is
        // still returned, deduplicated.
        try { root = Path.GetFullPath(codexHome); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { notes.Add("\u200Fپوشهٔ دادهٔ محلی معتبر نیست؛ فرادادهٔ محلی در دسترس نیست."); return Empty(threads, notes); }
        // IsLink also returns true when attributes cannot be read, so an unreadable root is
        // rejected here as well.
        if (!Directory.Exists(root) || IsLink(root)) { notes.Add("\u200Fپوشهٔ دادهٔ محلی در دسترس نیست یا مسیر پیوندی است؛ هیچ منبع جایگزینی جست\u200cوجو نشد."); return Empty(threads, notes); }
        _ = SqliteReady.Value;
        // One timestamp shared by every DataOrigin produced in this call.
        var at = DateTimeOffset.UtcNow;
        // Both fixed databases pass noteIfMissing true, so a missing file is noted. Schedule
        // databases below pass false.
        ReadDatabase(Path.Combine(root, "state_5.sqlite"), true, notes, ct, connection => ReadThreadMetadata(connection, threads, at, notes, ct));
        ReadDatabase(Path.Combine(root, "thread_history_1.sqlite"), true, notes, ct, connection => ReadTurnCounts(connection, threads, at, notes, ct));
        var schedules = new Dictionary<string, ScheduleMetadata>(StringComparer.Ordinal);
        // Keyed by schedule and thread, so the same link found in several databases collapses to
        // one run; ReadSchedules resolves conflicting statuses.
        var runs = new Dictionary<(string scheduleId, string threadId), ScheduleRun>();
        var sqliteDirectory = Path.Combine(root, "sqlite");
        if (Directory.Exists(sqliteDirectory) && !IsLink(sqliteDirectory))
        {
            // Skips files whose names start with "logs" and keeps only .db or .sqlite files.
            // Ordinal sorting makes the choice of the first 16 repeatable. Take(17) limits the
            // work while still revealing an overflow.
            var databases = SafeFiles(sqliteDirectory, notes).Where(p => !Path.GetFileName(p).StartsWith("logs", StringComparison.OrdinalIgnoreCase)).Where(p => Path.GetExtension(p).Equals(".db", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".sqlite", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.Ordinal).Take(MaximumDatabases + 1).ToArray();
            if (databases.Length > MaximumDatabases) notes.Add("\u200Fتعداد پایگاه\u200cهای محلی از حد بررسی ایمن بیشتر است؛ پوشش زمان\u200cبندی\u200cها ناقص است.");
            // Each database gets its own connection and time budget. A failure in one adds a note
            // and the loop continues with the next.
            foreach (var path in databases.Take(MaximumDatabases)) ReadDatabase(path, false, notes, ct, connection => ReadSchedules(connection, schedules, runs, at, notes, ct));
        }
        else notes.Add("\u200Fفهرست پایگاه\u200cهای برنامه در دسترس نیست؛ اطلاعات اجراها ممکن است موجود نباشد.");
        // Must follow the database loop. MergeSchedule treats manifest rows specially, and the
        // manifest-newer flag only makes sense when database rows are already present.
        ReadManifests(Path.Combine(root, "automations"), schedules, at, notes, ct);
        var scheduleResults = new List<ScheduleInfo>();
        // Sorted by id so the output order does not depend on dictionary order.
        foreach (var metadata in schedules.Values.OrderBy(s => s.Id, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // Scans all runs for each schedule, so the cost grows with schedules times runs. Both
            // counts are bounded by the row and file caps.
            var scheduleRuns = runs.Where(r => r.Key.scheduleId == metadata.Id).Select(r => r.Value).ToArray();
            var coverage = ScheduleCoverage + " " + RunCoverage;
            if (metadata.Kind == "heartbeat") coverage += " \u200Fشناسهٔ گفتگوی مقصد فقط تنظیم زمان\u200cبندی است و به\u200cتنهایی اجرای جدید یا مصرف جدید را اثبات نمی\u200cکند.";
            if (metadata.IsManifestNewer) coverage += " \u200Fتنظیمات فایل از نمای پایگاه جدیدتر است؛ زمان اجرای بعدیِ نمای قدیمی نمایش داده نمی\u200cشود.";
            scheduleResults.Add(new ScheduleInfo
            {
                Id = metadata.Id,
                Title = metadata.Title ?? "\u200Fعنوان در دسترس نیست",
                Status = metadata.Status ?? "unknown",
                Recurrence = metadata.Recurrence,
                PreviousRun = metadata.PreviousRun,
                NextRun = metadata.IsManifestNewer ? null : metadata.NextRun,
                Project = metadata.Project,
                Destination = metadata.Destination ?? metadata.Kind,
                Model = metadata.Model,
                Runs = scheduleRuns,
                Origin = DataOrigin.Local("Local schedule metadata", at, "\u200Fتنها فرادادهٔ مجاز تجزیه می\u200cشود؛ متن درخواست زمان\u200cبندی وارد دادهٔ خروجی یا ذخیره\u200cسازی نمی\u200cشود."),
                CoverageNote = coverage
            });
        }
        // Runs whose schedule id has no metadata are left out of every schedule's Runs and are
        // only reported here.
        if (runs.Keys.Any(key => !schedules.ContainsKey(key.scheduleId))) notes.Add("\u200Fبرخی ردیف\u200cهای اجرا به زمان\u200cبندیِ موجود متصل نبودند؛ برای آن\u200cها زمان\u200cبندی ساختگی ایجاد نشد.");
        return new LocalCatalogResult { Threads = threads.Values.ToArray(), Schedules = scheduleResults, Notes = notes.ToArray() };
    }

    /// <summary>
    /// Used when the data directory is unusable. It still returns the deduplicated threads and the
    /// collected notes, with no schedules.
    /// </summary>
    private static LocalCatalogResult Empty(Dictionary<string, ThreadInfo> threads, HashSet<string> notes)
        => new() { Threads = threads.Values.ToArray(), Schedules = Array.Empty<ScheduleInfo>(), Notes = notes.ToArray() };

    /// <summary>
    /// Fills missing thread fields from the threads table and then parent links from
    /// thread_spawn_edges. Values already present on a thread are kept in every case. Rows whose id
    /// is not in the dictionary are ignored.
    /// </summary>
    private static void ReadThreadMetadata(SqliteConnection connection, Dictionary<string, ThreadInfo> threads, DateTimeOffset at, HashSet<string> notes, CancellationToken ct)
    {
        var columns = Columns(connection, "threads", ct);
        // A missing table gives an empty column map, and a view or virtual table gives a sentinel
        // entry. Either way the id check fails here.
        if (!Has(columns, "id", "TEXT")) { notes.Add("\u200Fساختار فرادادهٔ گفتگو شناخته\u200cشده نیست؛ شمارنده و تنظیمات محلی گفتگو خوانده نشدند."); return; }
        // Optional yields either the quoted column name or the literal NULL, so the SELECT always
        // has six columns at fixed ordinals whatever the schema holds.
        var tokenColumn = Optional(columns, "tokens_used", "INTEGER"); var modelColumn = Optional(columns, "model", "TEXT"); var effortColumn = Optional(columns, "reasoning_effort", "TEXT"); var sourceColumn = Optional(columns, "thread_source", "TEXT"); var titleColumn = Optional(columns, "title", "TEXT");
        // The title column is left out of this check, so a missing title column produces no note.
        if (tokenColumn == "NULL" || modelColumn == "NULL" || effortColumn == "NULL" || sourceColumn == "NULL") notes.Add("\u200Fبعضی ستون\u200cهای شناخته\u200cشدهٔ مصرف، تنظیمات یا طبقه\u200cبندی رسمی گفتگو وجود ندارند یا نوع آن\u200cها تغییر کرده است؛ مقدار ناموجود خالی باقی ماند.");
        // Copies the keys to an array first, because the loop body replaces dictionary entries
        // while iterating.
        foreach (var ids in threads.Keys.ToArray().Chunk(BatchSize))
        {
            // Only fixed or allowlisted identifiers are interpolated. Ids are bound through
            // parameters.
            using var command = Query(connection, $"SELECT id,{tokenColumn},{modelColumn},{effortColumn},{sourceColumn},{titleColumn} FROM threads WHERE id IN ({Parameters(ids.Length)})", ct);
            AddIds(command, ids);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // Text returns null for non-string, blank or over-length values, so such rows are
                // skipped.
                var id = Text(reader, 0, 512);
                if (id is null || !threads.TryGetValue(id, out var thread)) continue;
                // Only stored integers of zero or more are accepted. Text, real or negative values
                // give null.
                var value = NonnegativeInteger(reader, 1);
                var model = Text(reader, 2, 256);
                var effort = Text(reader, 3, 128);
                var source = ThreadSources.Classify(Text(reader, 4, 128));
                // A stored but invalid counter is noted and left empty rather than treated as
                // zero.
                if (!reader.IsDBNull(1) && value is null) notes.Add("\u200Fیک شمارندهٔ محلی نوع یا دامنهٔ معتبر نداشت؛ به صفر تبدیل نشد.");
                // If the caller already supplied any token field, the local counter is not used,
                // so finer-grained input is never replaced by the coarser stored total.
                var hasOtherTokenFields = thread.Tokens is { } t && (t.Total.HasValue || t.Input.HasValue || t.Output.HasValue || t.CachedInput.HasValue || t.ReasoningOutput.HasValue);
                threads[id] = thread with
                {
                    Title = ConversationIdentity.HasTitle(thread.Title) ? thread.Title : Text(reader, 5, MaximumMetadataLength) ?? thread.Title,
                    TitleQuality = ConversationIdentity.HasTitle(thread.Title) ? thread.TitleQuality : Text(reader, 5, MaximumMetadataLength) is null ? null : "local",
                    IsInternalAutoReview = thread.IsInternalAutoReview || Text(reader, 4, 128) == "codex_auto_review",
                    Model = string.IsNullOrWhiteSpace(thread.Model) ? model : thread.Model,
                    ReasoningEffort = string.IsNullOrWhiteSpace(thread.ReasoningEffort) ? effort : thread.ReasoningEffort,
                    ThreadSource = thread.ThreadSource is null ? source : ThreadSources.Classify(thread.ThreadSource),
                    Tokens = !hasOtherTokenFields && value.HasValue ? new TokenTotals
                    {
                        Total = value,
                        Origin = DataOrigin.Local("Local catalog: threads.tokens_used", at, CounterNote),
                        MayIncludeInheritedHistory = true
                    } : thread.Tokens,
                    Origin = thread.Origin with { Note = JoinNotes(thread.Origin.Note, "\u200Fمدل، سطح استدلال و طبقه\u200cبندی رسمی مفقود، در صورت وجود، فقط از ستون\u200cهای مجاز محلی تکمیل شده\u200cاند؛ مدل تاریخی هر نوبت از این مقدار قابل نتیجه\u200cگیری نیست.") }
                };
            }
        }
        // Added after the loop, once the table has been queried, even if no row matched.
        notes.Add(CounterNote);

        var edges = Columns(connection, "thread_spawn_edges", ct);
        // Edges are optional: a missing table or wrong types end the method without a note.
        if (!Has(edges, "child_thread_id", "TEXT") || !Has(edges, "parent_thread_id", "TEXT")) return;
        foreach (var ids in threads.Keys.ToArray().Chunk(BatchSize))
        {
            using var command = Query(connection, "SELECT child_thread_id,parent_thread_id FROM thread_spawn_edges WHERE child_thread_id IN (" + Parameters(ids.Length) + ")", ct);
            AddIds(command, ids);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                var child = Text(reader, 0, 512);
                var parent = Text(reader, 1, 512);
                // Only the first edge read for a child is applied, because ParentId is no longer
                // null after that.
                if (child is not null && parent is not null && threads.TryGetValue(child, out var thread) && thread.ParentId is null) threads[child] = thread with { ParentId = parent };
            }
        }
    }

    /// <summary>
    /// Adds per-thread turn totals from thread_turns, counting each (thread_id, turn_id) pair once.
    /// Existing counts on a thread take precedence, and rows for unknown threads are ignored.
    /// </summary>
    private static void ReadTurnCounts(SqliteConnection connection, Dictionary<string, ThreadInfo> threads, DateTimeOffset at, HashSet<string> notes, CancellationToken ct)
    {
        var columns = Columns(connection, "thread_turns", ct);
        // Without both key columns there is nothing to count, so turn fields stay empty.
        if (!Has(columns, "thread_id", "TEXT") || !Has(columns, "turn_id", "TEXT")) { notes.Add("\u200Fنمای محلی نوبت\u200cها با ساختار شناخته\u200cشده سازگار نیست؛ تعداد نوبت ناموجود باقی ماند."); return; }
        var statusColumn = Optional(columns, "status", "TEXT"); var durationColumn = Optional(columns, "duration_ms", "INTEGER");
        if (statusColumn == "NULL" || durationColumn == "NULL") notes.Add("\u200Fستون وضعیت یا مدت نوبت در نمای محلی موجود نیست یا نوع آن تغییر کرده است؛ تجمیع ناموجود خالی باقی ماند.");
        foreach (var ids in threads.Keys.ToArray().Chunk(BatchSize))
        {
            // The inner query collapses repeated rows of a turn. A turn whose rows disagree on
            // status, after trimming and lower-casing, becomes 'unknown'. Its duration is the
            // largest non-negative integer, and any other non-null duration sets a flag. The outer
            // query averages those per-turn durations, truncated to an integer. For example, turn
            // A with rows 100 and 300 counts as 300, and with turn B at 200 the average is 250. A
            // missing status column also yields 'unknown', which the reader then discards.
            var sql = $"""
WITH distinct_turns AS (
    SELECT thread_id,turn_id,
        CASE WHEN COUNT(DISTINCT lower(trim({statusColumn})))=1 THEN MIN(lower(trim({statusColumn}))) ELSE 'unknown' END AS normalized_status,
        MAX(CASE WHEN typeof({durationColumn})='integer' AND {durationColumn}>=0 THEN {durationColumn} END) AS valid_duration_ms,
        MAX(CASE WHEN {durationColumn} IS NOT NULL AND (typeof({durationColumn})<>'integer' OR {durationColumn}<0) THEN 1 ELSE 0 END) AS invalid_duration
    FROM thread_turns
    WHERE thread_id IN ({Parameters(ids.Length)})
    GROUP BY thread_id,turn_id
)
SELECT thread_id,COUNT(*),
    SUM(CASE WHEN normalized_status IN ('completed','complete','succeeded','success') THEN 1 ELSE 0 END),
    SUM(CASE WHEN normalized_status IN ('failed','failure','error') THEN 1 ELSE 0 END),
    SUM(CASE WHEN normalized_status IN ('interrupted','cancelled','canceled','aborted') THEN 1 ELSE 0 END),
    CAST(AVG(valid_duration_ms) AS INTEGER),SUM(invalid_duration)
FROM distinct_turns GROUP BY thread_id
""";
            using var command = Query(connection, sql, ct);
            AddIds(command, ids);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                var id = Text(reader, 0, 512);
                if (id is null || !threads.TryGetValue(id, out var thread)) continue;
                var count = NonnegativeInteger(reader, 1);
                // The buckets are meaningless when the status column is absent, so they are left
                // null instead of reporting zeros.
                var completed = statusColumn == "NULL" ? null : NonnegativeInteger(reader, 2);
                var failed = statusColumn == "NULL" ? null : NonnegativeInteger(reader, 3);
                var interrupted = statusColumn == "NULL" ? null : NonnegativeInteger(reader, 4);
                var average = durationColumn == "NULL" ? null : NonnegativeInteger(reader, 5);
                // SUM of 0/1 flags per thread. A null result fails the comparison below, so no
                // note is added.
                var invalid = NonnegativeInteger(reader, 6);
                if (invalid > 0) notes.Add("\u200Fیک یا چند مدت نوبت محلی نوع یا دامنهٔ معتبر نداشت؛ در میانگین وارد نشد.");
                threads[id] = thread with
                {
                    TurnCount = thread.TurnCount ?? count,
                    CompletedTurnCount = thread.CompletedTurnCount ?? completed,
                    FailedTurnCount = thread.FailedTurnCount ?? failed,
                    InterruptedTurnCount = thread.InterruptedTurnCount ?? interrupted,
                    AverageTurnDurationMs = thread.AverageTurnDurationMs ?? average,
                    Origin = thread.Origin with { Note = JoinNotes(thread.Origin.Note, ProjectionNote) }
                };
            }
        }
        notes.Add(ProjectionNote);
    }

    /// <summary>
    /// Reads the automations and automation_runs tables of one database into shared dictionaries.
    /// Other databases fill the same dictionaries, so schedule rows merge across sources and
    /// duplicate run links are reconciled.
    /// </summary>
    private static void ReadSchedules(SqliteConnection connection, Dictionary<string, ScheduleMetadata> schedules, Dictionary<(string, string), ScheduleRun> runs, DateTimeOffset at, HashSet<string> notes, CancellationToken ct)
    {
        var columns = Columns(connection, "automations", ct);
        // An empty column map means the table does not exist; that is silent, and run links are
        // still read.
        if (columns.Count > 0)
        {
            if (!Has(columns, "id", "TEXT") || !Has(columns, "name", "TEXT") || !Has(columns, "status", "TEXT")) notes.Add("\u200Fساختار یکی از فهرست\u200cهای زمان\u200cبندی تغییر کرده است؛ ردیف\u200cهای آن منبع خوانده نشدند.");
            else
            {
                // Fixed ordinals 0 to 9 follow from this array. Missing optional columns become
                // NULL literals rather than shifting later columns.
                var selections = new[] { "id", "name", "status", Optional(columns, "rrule", "TEXT"), Optional(columns, "model", "TEXT"), Optional(columns, "last_run_at", "INTEGER"), Optional(columns, "next_run_at", "INTEGER"), Optional(columns, "cwds", "TEXT"), Optional(columns, "target_type", "TEXT"), Optional(columns, "updated_at", "INTEGER") };
                using var command = Query(connection, $"SELECT {string.Join(',', selections)} FROM automations ORDER BY id LIMIT {MaximumCatalogRows + 1}", ct);
                using var reader = command.ExecuteReader();
                int read = 0;
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    // The query returns at most one row beyond the cap, and that extra row
                    // triggers the note and stops the loop.
                    if (++read > MaximumCatalogRows) { notes.Add("\u200Fفهرست محلی زمان\u200cبندی\u200cها به حد بررسی ایمن رسید؛ پوشش ناقص است."); break; }
                    var id = Text(reader, 0, 512);
                    if (id is null) { notes.Add("\u200Fیک زمان\u200cبندی شناسهٔ معتبر نداشت و وارد فهرست نشد."); continue; }
                    // Timestamps go through the range check, and cwds must be a JSON array of
                    // strings. The destination comes from target_type.
                    var metadata = new ScheduleMetadata { Id = id, Title = Text(reader, 1, MaximumMetadataLength), Status = Text(reader, 2, 128), Recurrence = Text(reader, 3, MaximumMetadataLength), Model = Text(reader, 4, 256), PreviousRun = Milliseconds(reader, 5, notes), NextRun = Milliseconds(reader, 6, notes), Project = JsonPaths(Text(reader, 7, MaximumMetadataLength)), Destination = Text(reader, 8, 128), UpdatedAt = Milliseconds(reader, 9, notes) };
                    // Database rows replace an existing entry only when they are newer, so among
                    // databases the most recently updated row wins field by field.
                    MergeSchedule(schedules, metadata, false);
                }
            }
        }

        var runColumns = Columns(connection, "automation_runs", ct);
        // No run table is silent. A run table with unexpected columns is noted.
        if (runColumns.Count == 0) return;
        if (!Has(runColumns, "thread_id", "TEXT") || !Has(runColumns, "automation_id", "TEXT") || !Has(runColumns, "status", "TEXT")) { notes.Add("\u200Fساختار پیوند اجرای زمان\u200cبندی شناخته\u200cشده نیست؛ انتساب اجرا انجام نشد."); return; }
        using var runCommand = Query(connection, $"SELECT automation_id,thread_id,status FROM automation_runs ORDER BY automation_id,thread_id LIMIT {MaximumCatalogRows + 1}", ct);
        using var runReader = runCommand.ExecuteReader();
        int readRuns = 0;
        while (runReader.Read())
        {
            ct.ThrowIfCancellationRequested();
            if (++readRuns > MaximumCatalogRows) { notes.Add("\u200Fردیف\u200cهای اجرای زمان\u200cبندی به حد بررسی ایمن رسیدند؛ تاریخچهٔ نمایش\u200cداده\u200cشده ناقص است."); break; }
            var scheduleId = Text(runReader, 0, 512); var threadId = Text(runReader, 1, 512);
            if (scheduleId is not null && threadId is not null)
            {
                // The id is built from both keys, so it is stable across reads and sources.
                var run = new ScheduleRun { Id = "local-thread-record:" + scheduleId + ":" + threadId, ScheduleId = scheduleId, ThreadId = threadId, Status = Text(runReader, 2, 128) ?? "unknown", Origin = DataOrigin.Local("Local automation-to-thread record", at, RunCoverage) };
                // The first record for a pair is kept. A later one with a different status turns
                // the stored status into "unknown". Because of that, any further source also
                // differs from "unknown" and the status stays unknown.
                if (!runs.TryAdd((scheduleId, threadId), run) && runs[(scheduleId, threadId)].Status != run.Status) { notes.Add("\u200Fوضعیت یک پیوند اجرای یکسان در دو منبع محلی ناسازگار است؛ وضعیت قطعی آن نامشخص نمایش داده می\u200cشود."); runs[(scheduleId, threadId)] = run with { Status = "unknown" }; }
            }
        }
    }

    /// <summary>
    /// Each subfolder of the automations folder may hold one automation.toml. Only allowlisted
    /// top-level fields are parsed, and any manifest failure skips that file only.
    /// </summary>
    private static void ReadManifests(string directory, Dictionary<string, ScheduleMetadata> schedules, DateTimeOffset at, HashSet<string> notes, CancellationToken ct)
    {
        if (!Directory.Exists(directory) || IsLink(directory)) { notes.Add("\u200Fفایل\u200cهای تنظیم زمان\u200cبندی در دسترس نیستند؛ فقط ردیف\u200cهای پایگاهِ قابل\u200cخواندن نمایش داده می\u200cشوند."); return; }
        string[] entries;
        // Ordinal sorting fixes which folders fall within the cap. Take(2049) bounds the work and
        // still detects an overflow.
        try { entries = Directory.EnumerateDirectories(directory).OrderBy(p => p, StringComparer.Ordinal).Take(MaximumManifests + 1).ToArray(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { notes.Add("\u200Fفهرست فایل\u200cهای زمان\u200cبندی قابل\u200cخواندن نیست."); return; }
        if (entries.Length > MaximumManifests) notes.Add("\u200Fتعداد فایل\u200cهای زمان\u200cبندی از حد بررسی ایمن بیشتر است؛ پوشش ناقص است.");
        foreach (var entry in entries.Take(MaximumManifests))
        {
            ct.ThrowIfCancellationRequested();
            var manifest = Path.Combine(entry, "automation.toml");
            // Folders without a manifest are skipped silently. Linked folders or files are skipped
            // too, so the reader never follows them out of the directory.
            if (IsLink(entry) || !File.Exists(manifest) || IsLink(manifest)) continue;
            try
            {
                // Rejects oversized files by length before any reading starts.
                if (new FileInfo(manifest).Length > MaximumManifestBytes)
                {
                    notes.Add("\u200Fیک فایل زمان\u200cبندی بیش از حد بزرگ است؛ فرادادهٔ آن خوانده نشد.");
                    continue;
                }
                // Shares read, write and delete access, so other processes can keep updating or
                // removing the file during the read.
                using var stream = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The encoding throws on invalid bytes, which the catch below turns into a note.
                // BOM detection still allows other Unicode encodings marked by a byte-order mark.
                using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
                var fields = ReadTomlMetadata(reader, ct);
                // Both a syntax failure (null) and any version other than the integer 1 reject the
                // file.
                if (fields is null || IntegerField(fields, "version") != 1) { notes.Add("\u200Fساختار یا نسخهٔ یک فایل زمان\u200cبندی شناخته\u200cشده نیست؛ از تفسیر حدسی آن صرف\u200cنظر شد."); continue; }
                var id = StringField(fields, "id");
                // The id must equal the folder name exactly, so a copied or renamed folder cannot
                // attach its settings to another schedule.
                if (string.IsNullOrWhiteSpace(id) || id.Length > 512 || !string.Equals(id, Path.GetFileName(entry), StringComparison.Ordinal)) { notes.Add("\u200Fشناسهٔ فایل زمان\u200cبندی با پوشهٔ آن سازگار نیست؛ ردیف بدون پیوند معتبر وارد فهرست نشد."); continue; }
                // Every field except these three must be a single-line quoted string. Others are
                // noted and later read as null by StringField.
                if (fields.Any(field => field.Key is not ("version" or "updated_at" or "cwds") && ParseTomlString(field.Value) is null)) notes.Add("\u200Fنوع بعضی فراداده\u200cهای فایل زمان\u200cبندی پشتیبانی نمی\u200cشود؛ مقدارهای ناسازگار ناموجود باقی ماندند.");
                if (fields.ContainsKey("updated_at") && IntegerField(fields, "updated_at") is null) notes.Add("\u200Fنوع زمان ثبت\u200cشدهٔ فایل زمان\u200cبندی معتبر نیست؛ از تبدیل حدسی زمان صرف\u200cنظر شد.");
                var target = StringField(fields, "target_thread_id");
                // A scalar cwd takes precedence over the cwds array. The manifest supplies no run
                // times, so PreviousRun and NextRun stay null here.
                var row = new ScheduleMetadata { Id = id, Title = StringField(fields, "name"), Status = StringField(fields, "status"), Recurrence = StringField(fields, "rrule"), Model = StringField(fields, "model"), Kind = StringField(fields, "kind"), Destination = StringField(fields, "destination"), Project = StringField(fields, "cwd") ?? TomlPaths(fields.GetValueOrDefault("cwds")), TargetThreadId = target, UpdatedAt = Milliseconds(IntegerField(fields, "updated_at"), notes) };
                MergeSchedule(schedules, row, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or DecoderFallbackException)
            { notes.Add("\u200Fیک فایل زمان\u200cبندی قابل\u200cخواندن نیست؛ متن خطا و محتوای فایل نگهداری نشد."); }
        }
    }

    /// <summary>
    /// Merges a row into any existing entry with the same id. Database rows (fromManifest false)
    /// win only when strictly newer. Manifest rows always merge unless both rows carry timestamps
    /// and the manifest's is older. Where a row is merged, each field takes the row's non-null
    /// value over the old one.
    /// </summary>
    private static void MergeSchedule(Dictionary<string, ScheduleMetadata> schedules, ScheduleMetadata row, bool fromManifest)
    {
        if (!schedules.TryGetValue(row.Id, out var old)) { schedules[row.Id] = row; return; }
        // Newer means the row has a time and the old entry has none, or the row's time is strictly
        // later. Equal times are not newer.
        var rowIsNewer = row.UpdatedAt is not null && (old.UpdatedAt is null || row.UpdatedAt.Value > old.UpdatedAt.Value);
        if (!fromManifest && !rowIsNewer) return;
        if (fromManifest && row.UpdatedAt is not null && old.UpdatedAt is not null && row.UpdatedAt.Value < old.UpdatedAt.Value)
        {
            // Keeps the newer database row whole but borrows Kind and TargetThreadId, which only
            // manifests provide. For example, a database row at 1000 and a manifest at 500 keep
            // the database fields and gain the manifest kind.
            schedules[row.Id] = new ScheduleMetadata { Id = old.Id, Title = old.Title, Status = old.Status, Recurrence = old.Recurrence, Model = old.Model, PreviousRun = old.PreviousRun, NextRun = old.NextRun, Project = old.Project, Destination = old.Destination, UpdatedAt = old.UpdatedAt, Kind = old.Kind ?? row.Kind, TargetThreadId = old.TargetThreadId ?? row.TargetThreadId, IsManifestNewer = old.IsManifestNewer };
            return;
        }
        schedules[row.Id] = new ScheduleMetadata
        {
            Id = row.Id,
            Title = row.Title ?? old.Title,
            Status = row.Status ?? old.Status,
            Recurrence = row.Recurrence ?? old.Recurrence,
            Model = row.Model ?? old.Model,
            PreviousRun = row.PreviousRun ?? old.PreviousRun,
            NextRun = row.NextRun ?? old.NextRun,
            Project = row.Project ?? old.Project,
            Destination = row.Destination ?? old.Destination,
            Kind = row.Kind ?? old.Kind,
            TargetThreadId = row.TargetThreadId ?? old.TargetThreadId,
            UpdatedAt = rowIsNewer ? row.UpdatedAt : old.UpdatedAt,
            IsManifestNewer = old.IsManifestNewer || (fromManifest && rowIsNewer)
        };
    }

    /// <summary>
    /// Opens one database read-only and hands the connection to the callback. Lock, I/O or SQLite
    /// failures become a note. Notes added by the callback before a failure remain, and changes it
    /// made to the shared dictionaries are kept.
    /// </summary>
    private static void ReadDatabase(string path, bool noteIfMissing, HashSet<string> notes, CancellationToken ct, Action<SqliteConnection> read)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(path) || IsLink(path)) { if (noteIfMissing) notes.Add("\u200Fیکی از منابع فرادادهٔ محلی در دسترس نیست؛ مقدارهای ناموجود با صفر جایگزین نشدند."); return; }
        try
        {
            // Pooling is off and the cache private, so the file is not held open after disposal.
            // DefaultTimeout applies to commands, in seconds.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, Cache = SqliteCacheMode.Private, DefaultTimeout = 2 }.ToString());
            connection.Open();
            // SQLite calls the handler about every 1000 virtual-machine steps, and a non-zero
            // return interrupts the running statement. The budget is created per connection, so
            // all queries on one database share its five seconds, and cancelling ct also stops a
            // running query.
            SQLitePCL.raw.sqlite3_progress_handler(connection.Handle, 1000, static state => state is QueryBudget { Expired: true } ? 1 : 0, new QueryBudget(ct));
            // query_only rejects writes on this connection, busy_timeout waits up to 1500 ms on
            // locks, and trusted_schema OFF restricts what functions the schema itself may run.
            using var pragma = Query(connection, "PRAGMA query_only=ON; PRAGMA busy_timeout=1500; PRAGMA trusted_schema=OFF;", ct);
            pragma.ExecuteNonQuery();
            // Runs inside the try, so a schema surprise or an interrupted query from the callback
            // is caught here too.
            read(connection);
        }
        catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException)
        { ct.ThrowIfCancellationRequested(); notes.Add("\u200Fیک منبع محلی قفل، ناخوانا، ناسازگار یا بیش از حد زمان\u200cبر است؛ اطلاعات آن منبع در این بررسی کامل نیست. جزئیات خصوصی خطا ثبت نشد."); }
    }

    /// <summary>
    /// Creates a command with a two-second timeout. The caller owns and disposes it.
    /// </summary>
    [SuppressMessage("Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "All callers build the query from fixed identifiers and bind caller-supplied values as parameters.")]
    private static SqliteCommand Query(SqliteConnection connection, string sql, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 2;
        return command;
    }

    /// <summary>
    /// Returns column names mapped to declared types, case-insensitively by name. A missing object
    /// gives an empty map. A view, index or virtual table gives a map holding only a sentinel,
    /// which no caller looks up, so every Has check on it fails.
    /// </summary>
    [SuppressMessage("Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The table name is a fixed internal SQLite identifier; caller-controlled values use parameters elsewhere.")]
    private static Dictionary<string, string> Columns(SqliteConnection connection, string table, CancellationToken ct)
    {
        using (var master = Query(connection, "SELECT type,upper(ltrim(sql)) LIKE 'CREATE VIRTUAL TABLE%' FROM sqlite_master WHERE name=@table LIMIT 1", ct))
        { master.Parameters.AddWithValue("@table", table); using var masterReader = master.ExecuteReader(); if (!masterReader.Read()) return new(StringComparer.OrdinalIgnoreCase); if (masterReader.GetString(0) != "table" || masterReader.GetInt64(1) != 0) return new(StringComparer.OrdinalIgnoreCase) { ["__unsupported_object_kind__"] = "unsupported" }; }
        using var command = Query(connection, "PRAGMA table_info(\"" + table + "\")", ct);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) { ct.ThrowIfCancellationRequested(); result[reader.GetString(1)] = reader.GetString(2); }
        return result;
    }
    /// <summary>
    /// Requires an exact declared type, ignoring case, so a column declared with another type name,
    /// such as VARCHAR where TEXT is expected, counts as absent.
    /// </summary>
    private static bool Has(Dictionary<string, string> columns, string name, string type) => columns.TryGetValue(name, out string? actual) && actual.Equals(type, StringComparison.OrdinalIgnoreCase);
    private static string Optional(Dictionary<string, string> columns, string name, string type) => Has(columns, name, type) ? "\"" + name + "\"" : "NULL";
    private static string Parameters(int count) => string.Join(',', Enumerable.Range(0, count).Select(i => "@id" + i));
    private static void AddIds(SqliteCommand command, IReadOnlyList<string> ids) { for (int i = 0; i < ids.Count; i++) command.Parameters.AddWithValue("@id" + i, ids[i]); }

    /// <summary>
    /// Accepts only non-blank strings no longer than the limit. Any other storage class, or an
    /// over-length value, gives null rather than a truncated one.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int ordinal, int maximumLength = MaximumMetadataLength)
        => reader.GetValue(ordinal) is string text && !string.IsNullOrWhiteSpace(text) && text.Length <= maximumLength ? text : null;
    private static long? NonnegativeInteger(SqliteDataReader reader, int ordinal)
        => reader.GetValue(ordinal) is long value && value >= 0 ? value : null;
    /// <summary>
    /// Skips a blank old note so that no leading space appears.
    /// </summary>
    private static string JoinNotes(string? old, string next) => string.IsNullOrWhiteSpace(old) ? next : old + " " + next;
    /// <summary>
    /// Reads a millisecond Unix time. A NULL gives null silently. A non-integer value gives null
    /// with a note, and an integer is passed to the range check.
    /// </summary>
    private static DateTimeOffset? Milliseconds(SqliteDataReader reader, int ordinal, HashSet<string> notes)
    {
        if (reader.IsDBNull(ordinal)) return null;
        if (reader.GetValue(ordinal) is not long value) { notes.Add("\u200Fنوع زمان ثبت\u200cشدهٔ محلی معتبر نیست؛ از تبدیل حدسی زمان صرف\u200cنظر شد."); return null; }
        return Milliseconds(value, notes);
    }
    private static DateTimeOffset? Milliseconds(long? value, HashSet<string> notes)
    {
        if (value is null) return null;
        // Both bounds are inclusive. For example, 0 falls below the lower bound and is rejected
        // with a note rather than shown as a date.
        if (value < 946684800000L || value > 4102444800000L) { notes.Add("\u200Fدامنه یا واحد زمان محلی با میلی\u200cثانیهٔ ثبت\u200cشده سازگار نیست؛ زمان نامعتبر نمایش داده نمی\u200cشود."); return null; }
        return DateTimeOffset.FromUnixTimeMilliseconds(value.Value);
    }

    /// <summary>
    /// Turns a JSON array of at most 64 strings into newline-separated paths, dropping blank
    /// entries. Anything else, including malformed JSON, a non-array root, a non-string element or
    /// 65 or more elements, gives null. Take(65) keeps the scan bounded while still detecting the
    /// overflow.
    /// </summary>
    private static string? JsonPaths(string? value)
    {
        if (value is null) return null;
        try { using var document = JsonDocument.Parse(value); if (document.RootElement.ValueKind != JsonValueKind.Array) return null; var paths = document.RootElement.EnumerateArray().Take(65).ToArray(); if (paths.Length > 64 || paths.Any(p => p.ValueKind != JsonValueKind.String)) return null; return string.Join(Environment.NewLine, paths.Select(p => p.GetString()).Where(p => !string.IsNullOrWhiteSpace(p))); }
        catch (JsonException) { return null; }
    }

    private static bool IsLink(string path)
    {
        // Any reparse point counts, including symbolic links and junctions.
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }
    private static string[] SafeFiles(string directory, HashSet<string> notes)
    {
        try { return Directory.GetFiles(directory); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { notes.Add("\u200Fفهرست منابع محلی قابل\u200cخواندن نیست؛ پوشش این بخش ناقص است."); return []; }
    }
    /// <summary>
    /// A minimal line-based reader for top-level key = value pairs in a manifest. Allowlisted keys
    /// keep their raw value text, which may span lines until brackets and quotes balance.
    /// Whole-file failures return null: a line without an assignment, unbalanced syntax, a
    /// duplicate captured key, an over-long value or input past the size cap. Keys after any table
    /// header are ignored.
    /// </summary>
    private static Dictionary<string, string>? ReadTomlMetadata(TextReader reader, CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var syntax = new TomlSyntax();
        string? currentKey = null;
        StringBuilder? currentValue = null;
        bool seenNestedTable = false;
        long bytesRead = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            ct.ThrowIfCancellationRequested();
            // Counts characters plus one per line break, as a running bound on input read.
            bytesRead += line.Length + 1;
            if (bytesRead > MaximumManifestBytes) return null;
            // A new key can only start when the previous value's brackets and strings are closed.
            // Otherwise the line continues that value.
            if (syntax.Complete)
            {
                var candidate = line.TrimStart();
                if (candidate.Length == 0 || candidate.StartsWith('#')) continue;
                if (candidate.StartsWith('['))
                {
                    // Every key after any table header belongs to a nested table, so none of them
                    // is captured.
                    seenNestedTable = true;
                    continue;
                }
                var separator = FindAssignment(candidate);
                if (separator < 0) return null;
                var rawKey = candidate[..separator].Trim();
                // A quoted key is unquoted. A key that fails to parse becomes empty and is
                // therefore not captured.
                if (rawKey.StartsWith('"') || rawKey.StartsWith('\'')) rawKey = ParseTomlString(rawKey) ?? "";
                currentKey = !seenNestedTable && TomlAllowlist.Contains(rawKey) ? rawKey : null;
                currentValue = currentKey is null ? null : new StringBuilder();
                if (!AppendMetadata(currentValue, candidate[(separator + 1)..])) return null;
                // Syntax is tracked even for ignored keys, so their multi-line values are consumed
                // correctly.
                syntax.Scan(candidate[(separator + 1)..]);
            }
            else
            {
                if (!AppendMetadata(currentValue, line)) return null;
                syntax.Scan(line);
            }
            if (syntax.Invalid) return null;
            if (syntax.Complete && currentKey is not null)
            {
                // For example, "cwds = [", then "\"/a\",", then "]" are held open until the
                // closing bracket and stored as their three lines, trimmed; TomlPaths later
                // accepts the trailing comma.
                if (!result.TryAdd(currentKey, currentValue!.ToString().Trim())) return null;
                currentKey = null;
                currentValue = null;
            }
        }
        // Input that ends inside an open string or bracket is rejected.
        return syntax.Complete ? result : null;
    }

    /// <summary>
    /// A null builder means the key is being ignored, so text is accepted and dropped. Exceeding
    /// the cap fails the whole manifest.
    /// </summary>
    private static bool AppendMetadata(StringBuilder? builder, string text)
    {
        if (builder is null) return true;
        if (builder.Length + text.Length > MaximumMetadataLength) return false;
        builder.AppendLine(text);
        return true;
    }

    /// <summary>
    /// Returns the index of the first '=' outside quotes, or -1 when a '#' comment or the end of
    /// the line comes first. Backslash escapes apply only inside double quotes.
    /// </summary>
    private static int FindAssignment(string text)
    {
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (quote != '\0')
            {
                if (quote == '"' && character == '\\') i++;
                else if (character == quote) quote = '\0';
            }
            else if (character is '"' or '\'') quote = character;
            else if (character == '=') return i;
            else if (character == '#') return -1;
        }
        return -1;
    }

    /// <summary>
    /// Tracks, across lines, an open single-line string, an open triple-quoted string and the depth
    /// of [ and { nesting, so the reader knows when a value ends.
    /// </summary>
    private sealed class TomlSyntax
    {
        private char quote;
        private char multiline;
        private int nesting;
        public bool Invalid { get; private set; }
        /// <summary>
        /// True only with no open string, no open triple-quoted string and balanced brackets.
        /// </summary>
        public bool Complete => !Invalid && quote == '\0' && multiline == '\0' && nesting == 0;

        public void Scan(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                var character = line[i];
                if (multiline != '\0')
                {
                    // Inside a triple-quoted string only a run of three matching quotes closes it.
                    // A backslash skips the next character only for the double-quote form.
                    if (multiline == '"' && character == '\\') i++;
                    else if (character == multiline && i + 2 < line.Length && line[i + 1] == character && line[i + 2] == character)
                    {
                        multiline = '\0';
                        i += 2;
                    }
                    continue;
                }
                if (quote != '\0')
                {
                    if (quote == '"' && character == '\\') i++;
                    else if (character == quote) quote = '\0';
                    continue;
                }
                // A '#' outside any string ends the scan of this line.
                if (character == '#') break;
                if (character is '"' or '\'')
                {
                    if (i + 2 < line.Length && line[i + 1] == character && line[i + 2] == character)
                    {
                        multiline = character;
                        i += 2;
                    }
                    else quote = character;
                }
                else if (character is '[' or '{') nesting++;
                else if (character is ']' or '}' && --nesting < 0) Invalid = true;
            }
            // A single-line string left open at the end of a line is invalid, since only the
            // triple-quoted form may span lines.
            if (quote != '\0') Invalid = true;
        }
    }
    private static string? StringField(Dictionary<string, string> fields, string key) => fields.TryGetValue(key, out var value) ? ParseTomlString(value) : null;
    /// <summary>
    /// Drops any '#' comment and underscores, then parses with invariant culture. For example,
    /// "1_000 # note" gives 1000. Text or a value too large for long gives null.
    /// </summary>
    private static long? IntegerField(Dictionary<string, string> fields, string key) => fields.TryGetValue(key, out var raw) && long.TryParse(raw.Split('#')[0].Trim().Replace("_", "", StringComparison.Ordinal), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// Returns the contents of one quoted string, allowing only an optional comment after it.
    /// Single-quoted text is returned as is. Double-quoted text is decoded with JSON string rules,
    /// so an escape JSON lacks yields null. A triple-quoted value finds its closing quote at the
    /// second character, leaves trailing quotes and so gives null.
    /// </summary>
    private static string? ParseTomlString(string value)
    {
        value = value.Trim();
        if (value.Length < 2 || value[0] is not ('"' or '\'')) return null;
        var quote = value[0];
        for (int i = 1; i < value.Length; i++)
        {
            if (quote == '"' && value[i] == '\\') { i++; continue; }
            if (value[i] != quote) continue;
            var rest = value[(i + 1)..].Trim();
            if (rest.Length > 0 && !rest.StartsWith('#')) return null;
            if (quote == '\'') return value[1..i];
            try { return JsonSerializer.Deserialize<string>(value[..(i + 1)]); } catch (JsonException) { return null; }
        }
        return null;
    }
    /// <summary>
    /// Accepts a bracketed array as JSON, allowing trailing commas, and then reuses JsonPaths for
    /// the 64-string limit and formatting. Single-quoted TOML elements are not valid JSON, so such
    /// arrays give null.
    /// </summary>
    private static string? TomlPaths(string? value)
    {
        if (value is null) return null;
        value = value.Trim();
        if (!value.StartsWith('[') || !value.EndsWith(']')) return null;
        JsonDocument json;
        try
        {
            json = JsonDocument.Parse(value, new JsonDocumentOptions { AllowTrailingCommas = true });
        }
        catch (JsonException) { return null; }
        using (json) { return JsonPaths(json.RootElement.GetRawText()); }
    }
    /// <summary>
    /// Time budget polled by the SQLite progress handler. The clock starts when the connection is
    /// prepared in ReadDatabase.
    /// </summary>
    private sealed class QueryBudget(CancellationToken cancellationToken)
    {
        private readonly long started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Expires on cancellation or after five seconds, whichever comes first.
        /// </summary>
        public bool Expired => cancellationToken.IsCancellationRequested || Stopwatch.GetElapsedTime(started) > TimeSpan.FromSeconds(5);
    }
}
