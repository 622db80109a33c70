/*
 * Defines the closed sets of values that the usage monitor passes between its layers and stores:
 * metric kinds, connection states, interval kinds, limit actions, policy outcomes, enforcement
 * coverage, cost modes and managed-job states. Each is a plain enum, so its underlying integer is
 * its declaration position, starting at zero.
 */
namespace Normetix.AiUsage.Core;

// Stored as integers in SQLite (metric, reserved_metric): append only, never reorder.
public enum UsageMetricKind
{
    /// <summary>
    /// Declared first, so it is the value 0 read back from the metric columns.
    /// </summary>
    OfficialUsedPercent,
    QuotaPercentagePointsConsumed,
    TotalTokens,
    InputTokens,
    CachedInputTokens,
    OutputTokens,
    ActualApiSpendUsd,
    ApiEquivalentUsd,
    ChatGptCredits,
    RecentBurnRate,
    ForecastAtPeriodEnd
}

public enum ConnectionState { Connecting, Live, Degraded, Offline, Paused }

public enum UsageIntervalKind
{
    Today,
    CurrentRollingFiveHours,
    CurrentOfficialWindow,
    Last24Hours,
    Last7Days,
    CurrentActivePlanPeriod,
    RollingHours,
    RollingDays,
    CustomFixed,
    CustomRecurring
}

public enum LimitAction
{
    WarningOnly,
    BlockNewManagedProcessing,
    PauseManagedQueue,
    GracefullyStopCurrentManagedWork,
    ImmediatelyInterruptCurrentManagedTurn,
    BlockNewWorkAndInterruptCurrentWork
}

public enum PolicyGroupMode { Any, All }

public enum PolicyDecisionKind { Allowed, AllowedWithWarning, Blocked, DataInsufficient, OverrideActive }

public enum EnforcementCoverageKind
{
    MonitoringOnly,
    FullForManagedProcessing,
    PartialForApplicationRequests,
    UnknownActivity,
    NoControllableProcessingSource
}

public enum CostCalculationMode { Unavailable, Exact, ConservativeEstimate, UserDefinedAllocationEstimate, MixedExactAndEstimated }

// The managed_jobs CHECK(status BETWEEN 0 AND 6) bounds this list.
public enum ManagedJobStatus { Registered, Starting, Running, Completed, Failed, Cancelled, Interrupted }

/// <summary>
/// Has a single member, so every value of this type is Enforce.
/// </summary>
public enum PolicyEnforcement { Enforce }

/// <summary>
/// Has a single member, so every value of this type is Immediate.
/// </summary>
public enum ManagedJobConcurrency { Immediate }
