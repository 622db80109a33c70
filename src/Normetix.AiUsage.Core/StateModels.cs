/*
 * Immutable records hold one snapshot of the monitor's state, including connection, usage history,
 * policy settings, managed jobs and health, and are replaced rather than mutated through init-only
 * properties and with-expressions. Defaults let a fresh instance stand for the state before
 * anything has loaded.
 */
namespace Normetix.AiUsage.Core;

/// <summary>
/// Record equality compares the list and dictionary properties by reference, so two states with
/// equal contents but different collection instances are not equal.
/// </summary>
public sealed record MonitorState
{
    /// <summary>
    /// The default storage health is built from empty strings plus the literal "disabled" and
    /// "memory only" values.
    /// </summary>
    public DurableStorageHealth StorageHealth { get; init; } =
        new("", "", "disabled", null, "memory only");
    public ConnectionState Connection { get; init; }
    public AccountSnapshot? Snapshot { get; init; }
    /// <summary>
    /// Collections default to empty arrays, so a freshly built state has empty collections rather
    /// than null ones.
    /// </summary>
    public IReadOnlyList<ThreadInfo> Threads { get; init; } = Array.Empty<ThreadInfo>();
    public IReadOnlyList<ModelCatalogEntry> ModelCatalog { get; init; } = Array.Empty<ModelCatalogEntry>();
    /// <summary>
    /// Defaults to a missing origin tagged "model/list", to go with the empty catalog above.
    /// </summary>
    public DataOrigin ModelCatalogOrigin { get; init; } = DataOrigin.Missing("model/list", null);
    public IReadOnlyList<ScheduleInfo> Schedules { get; init; } = Array.Empty<ScheduleInfo>();
    public IReadOnlyList<WindowObservation> History { get; init; } = Array.Empty<WindowObservation>();
    public IReadOnlyList<ActivityObservation> ActivityHistory { get; init; } =
        Array.Empty<ActivityObservation>();
    /// <summary>
    /// The default is a new mutable Dictionary exposed only through the read-only interface.
    /// </summary>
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
    /// <summary>
    /// Enforcement coverage starts at MonitoringOnly, and freshness below starts at Missing.
    /// </summary>
    public EnforcementCoverageKind EnforcementCoverage { get; init; } =
        EnforcementCoverageKind.MonitoringOnly;
    public bool ManagedQueuePaused { get; init; }
    public DateTimeOffset? LastPolicyEvaluationUtc { get; init; }
    public ProductionHealth Health { get; init; } = new();
    public DateTimeOffset? LastSuccessfulScanAt { get; init; }
    public ProductionFreshness LastFreshness { get; init; } = ProductionFreshness.Missing;
    public string? LastFreshnessReason { get; init; }
}

/// <summary>
/// The validation error and its timestamp are both null until a validation result is recorded.
/// </summary>
public sealed record ProductionHealth
{
    public string? ValidationError { get; init; }
    public DateTimeOffset? LastValidatedAt { get; init; }
}
