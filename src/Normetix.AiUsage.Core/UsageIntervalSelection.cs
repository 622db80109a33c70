/*
 * Records that carry a requested usage interval, the bounds it resolves to, and a subscription
 * plan period. Only two members compute anything: Elapsed and IsActiveAt.
 */
namespace Normetix.AiUsage.Core
{
    public sealed record UsageIntervalSelection
    {
        public UsageIntervalKind Kind { get; init; } = UsageIntervalKind.CurrentActivePlanPeriod;
        public int Length { get; init; } = 24;
        public DateTimeOffset? CustomStartUtc { get; init; }
        public DateTimeOffset? CustomEndUtc { get; init; }
        public DateTimeOffset? RecurrenceAnchorUtc { get; init; }
        public TimeSpan? RecurrenceLength { get; init; }
        public string TimeZoneId { get; init; } = "Asia/Tehran";
        public string? QuotaBucketId { get; init; }
        public string? QuotaWindowKind { get; init; } = "primary";
    }

    public sealed record ResolvedUsageInterval
    {
        public DateTimeOffset StartUtc { get; init; }
        public DateTimeOffset EndUtc { get; init; }
        public DateTimeOffset? ForecastEndUtc { get; init; }
        public bool IsComplete { get; init; }
        public string Label { get; init; } = "";
        public DataOrigin Origin { get; init; } = new();
        /// <summary>
        /// Clamps to zero when the end is not after the start, so an interval from 10:00 to 09:00
        /// reports zero rather than a negative span.
        /// </summary>
        public TimeSpan Elapsed => EndUtc > StartUtc ? EndUtc - StartUtc : TimeSpan.Zero;
    }

    public sealed record PlanPeriod
    {
        /// <summary>
        /// Each instance gets a fresh 32-hex-digit GUID without hyphens unless an Id is supplied.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string AccountKey { get; init; } = "";
        public string PlanName { get; init; } = "";
        public string PlanTier { get; init; } = "";
        public decimal? PlanMultiplier { get; init; }
        public DateTimeOffset StartUtc { get; init; }
        public DateTimeOffset? EndUtc { get; init; }
        public decimal? SubscriptionPrice { get; init; }
        public string BillingCurrency { get; init; } = "USD";
        public string PlanSource { get; init; } = "";
        public DateTimeOffset ConfirmationTimestampUtc { get; init; }
        public DateTimeOffset? ClosedAtUtc { get; init; }
        public DataOrigin Origin { get; init; } = new();
        public bool IsActiveAt(DateTimeOffset instant)
        {
            // A closed period is never active. Otherwise the range includes StartUtc but excludes
            // EndUtc, and a null EndUtc means open-ended. A period from 08:00 to 12:00 is active
            // at 08:00 but not at 12:00.
            return ClosedAtUtc == null && instant >= StartUtc && (EndUtc == null || instant < EndUtc.Value);
        }
    }
}
