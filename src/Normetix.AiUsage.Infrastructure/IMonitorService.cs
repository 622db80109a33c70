/*
 * Declares the contract between the window and the monitor. The window reads the current State and
 * Settings, listens for StateChanged and for AlertRaised, which carries a MonitorAlert title and
 * message, and calls asynchronous operations for each page: refreshing, settings, thread details,
 * export, history deletion, limit rules, plan periods, overrides, managed runs and model
 * assignment.
 */
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public sealed record MonitorAlert(string Title, string Message);

/// <summary>What the window asks of the monitor: state, settings and every operation behind a page.</summary>
public interface IMonitorService : IAsyncDisposable
{
    MonitorState State { get; }
    MonitorSettings Settings { get; }
    string DataDirectory { get; }
    event EventHandler<MonitorState>? StateChanged;
    event EventHandler<MonitorAlert>? AlertRaised;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task RefreshModelsAsync(CancellationToken cancellationToken = default);
    string Diagnostics();
    Task SaveSettingsAsync(MonitorSettings settings, CancellationToken cancellationToken = default);
    Task<ThreadDetails> LoadThreadAsync(string threadId, CancellationToken cancellationToken);
    Task<string> ExportAsync(string format, CancellationToken cancellationToken = default);
    Task DeleteHistoryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no rate is available, as the nullable return type allows.
    /// </summary>
    EmpiricalTokenRate? EstimateQuotaTokenRate(string bucketId, string windowKind);
    bool HasActivatableManagedProcess { get; }
    /// <summary>
    /// The two optional arguments let a caller measure a rule against a state or plan period other
    /// than the current one, and the result is returned synchronously.
    /// </summary>
    MetricMeasurement MeasureRule(LimitRule rule, AccountSnapshot snapshot, MonitorState? stateOverride = null, PlanPeriod? planOverride = null);
    Task SaveLimitRuleAsync(LimitRule rule, CancellationToken cancellationToken = default);
    Task SavePlanPeriodAsync(PlanPeriod period, CancellationToken cancellationToken = default);
    Task<UsageOverride> CreateOverrideAsync(string? ruleId, TimeSpan? duration, bool oneManagedTask, string? reason, CancellationToken cancellationToken);
    Task<ManagedJob> RunManagedAsync(ManagedRunRequest request, CancellationToken cancellationToken = default);
    Task<ModelApplyBatchResult> ApplyModelRecommendationsAsync(IReadOnlyCollection<ModelApplyRequest> requests, CancellationToken cancellationToken);
}
