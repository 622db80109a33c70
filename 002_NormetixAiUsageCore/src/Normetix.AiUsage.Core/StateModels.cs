namespace Normetix.AiUsage.Core;

public enum DataFreshness
{
    Fresh,
    Stale,
    Missing
}

public sealed record DataOrigin(
    DataFreshness Freshness, string Method, DateTimeOffset? ObservedUtc, DateTimeOffset MonitorObservedUtc)
{
    public static DataOrigin Live(string method, DateTimeOffset? source, DateTimeOffset observed) =>
        new(DataFreshness.Fresh, method, source, observed);

    public static DataOrigin Missing(string method, DateTimeOffset? observed) =>
        new(DataFreshness.Missing, method, null, (observed ?? DateTimeOffset.UtcNow).ToUniversalTime());
    public static DataOrigin Stale(string method, DateTimeOffset? source, DateTimeOffset observed) =>
        new(DataFreshness.Stale, method, source, observed);
}

public sealed record RollingTokenActivity
{
    public DateTimeOffset? FirstSeenUtc { get; init; }
    public DateTimeOffset? LastSeenUtc { get; init; }
    public TimeSpan Window { get; init; } = TimeSpan.FromHours(12);
    public DataOrigin Origin { get; init; } = DataOrigin.Missing("local root-thread token counter deltas", null);
}

public sealed record ModelCatalogEntry(
    string Id, string Model, string DisplayName, string Description, string ConfigurationProvider,
    string[] InputModalities, ReasoningEffortOption[] ReasoningEfforts, string? DefaultReasoningEffort,
    bool IsDefault);

public sealed record ActivityObservation(
    DateTimeOffset ObservedUtc, long Tokens, string Hash, string Kind = "manual");

public sealed record DurableStorageHealth(
    bool Configured, bool Available, string Mode, DateTimeOffset? LastSaveUtc, string? Error)
{
    public static DurableStorageHealth Disabled(string mode) =>
        new(false, false, mode, null, null);
}

public sealed record MonitorState
{
    public DurableStorageHealth StorageHealth { get; init; } =
        DurableStorageHealth.Disabled("memory only");
    public ConnectionState Connection { get; init; } = new();
    public AccountSnapshot? Snapshot { get; init; }
    public IReadOnlyList<ThreadInfo> Threads { get; init; } = Array.Empty<ThreadInfo>();
    public IReadOnlyList<ModelCatalogEntry> ModelCatalog { get; init; } = Array.Empty<ModelCatalogEntry>();
    public DataOrigin ModelCatalogOrigin { get; init; } = DataOrigin.Missing("model/list", null);
    public IReadOnlyList<ScheduleInfo> Schedules { get; init; } = Array.Empty<ScheduleInfo>();
    public IReadOnlyList<WindowObservation> History { get; init; } = Array.Empty<WindowObservation>();
    public IReadOnlyList<ActivityObservation> ActivityHistory { get; init; } =
        Array.Empty<ActivityObservation>();
    public IReadOnlyDictionary<string, long> ConversationTokens72Hours { get; init; } =
        new Dictionary<string, long>();
    public RollingTokenActivity CountableRolling12HourActivity { get; init; } = new();
    public IReadOnlyList<string> CoverageNotes { get; init; } = Array.Empty<string>();
    public MonitorError? Error { get; init; }
    public bool IsRefreshing { get; init; }
    public bool ThreadCoverageComplete { get; init; }
    public DateTimeOffset? LastSuccess { get; init; }
    public DateTimeOffset? NextRefresh { get; init; }
    public string CodexPath { get; init; } = "";
    public string CodexVersion { get; init; } = "";
    public PlanPeriod? ActivePlanPeriod { get; init; }
    public IReadOnlyList<PricingProfile> PricingProfiles { get; init; } = Array.Empty<PricingProfile>();
    public IReadOnlyList<LimitRule> LimitRules { get; init; } = Array.Empty<LimitRule>();
    public IReadOnlyList<PolicyLatch> PolicyLatches { get; init; } = Array.Empty<PolicyLatch>();
    public IReadOnlyList<UsageOverride> UsageOverrides { get; init; } = Array.Empty<UsageOverride>();
    public IReadOnlyList<ManagedJob> ManagedJobs { get; init; } = Array.Empty<ManagedJob>();
    public IReadOnlyList<TokenUsageEvent> RecentTokenEvents { get; init; } = Array.Empty<TokenUsageEvent>();
    public UsageComparison UsageComparison { get; init; } = new();
    public EnforcementCoverageKind EnforcementCoverage { get; init; } =
        EnforcementCoverageKind.MonitoringOnly;
    public bool ManagedQueuePaused { get; init; }
    public DateTimeOffset? LastPolicyEvaluationUtc { get; init; }
}
