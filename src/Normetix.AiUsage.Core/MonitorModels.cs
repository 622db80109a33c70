/*
 * Two immutable records hold the monitor's user settings and a failure report. All properties are
 * init-only with defaults, so an object initializer sets only the values that differ, and a `with`
 * expression gives a changed copy.
 */
namespace Normetix.AiUsage.Core;

public sealed record MonitorSettings
{
    public decimal HorizonSafetyReservePercent { get; init; } = 10m;
    public int RefreshMinutes { get; init; } = 5;
    public bool DarkMode { get; init; }
    public bool StartWithWindows { get; init; }
    /// <summary>
    /// All three alert toggles default to on.
    /// </summary>
    public bool Alert50 { get; init; } = true;
    public bool Alert75 { get; init; } = true;
    public bool Alert90 { get; init; } = true;
    public bool Paused { get; init; }
    public bool MinimizeToTray { get; init; } = true;
    public int TableFontSize { get; init; } = 12;
    public bool CompactTableRows { get; init; }
    public bool ExpandHistoryChart { get; init; } = true;
    public bool ShowHoverDetails { get; init; } = true;
    public string? CustomQuotaWindowKey { get; init; }
    public string? ExpectedAccountKey { get; init; }
    public string UserTier { get; init; } = "Pro 5x";
    /// <summary>
    /// The purchase date is kept as a string, unlike the DateOnly renewal date.
    /// </summary>
    public string? UserTierPurchaseDate { get; init; } = "2026-08-26";
    public DateOnly? SubscriptionRenewalDate { get; init; }
    public string? SubscriptionRenewalAccountKey { get; init; }
}

public sealed record MonitorError
{
    /// <summary>
    /// Code and Stage fall back to "unknown" and an empty string when left unset.
    /// </summary>
    public string Code { get; init; } = "unknown";
    public string Stage { get; init; } = "";
    /// <summary>
    /// The default texts begin with U+200F, the right-to-left mark, so bidirectional rendering
    /// starts in right-to-left order.
    /// </summary>
    public string Message { get; init; } = "\u200Fارتباط برقرار نشد.";
    public string CorrectiveAction { get; init; } = "\u200Fاتصال شبکه را بررسی و دوباره تلاش کنید.";
    public bool ShowingCache { get; init; }
    public DateTimeOffset? LastSuccess { get; init; }
}
