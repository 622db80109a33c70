namespace Normetix.AiUsage.Core;

/// <summary>One dashboard quota card: a reported window, or the requested 5-hour placeholder (no window).</summary>
public sealed record QuotaCardSlot(RateBucket Bucket, string Kind, LimitWindow? Window);

public static class QuotaCardLayout
{
    /// <summary>
    /// One card per reported window. The main "codex" bucket comes first with its weekly card directly
    /// followed by its 5-hour card; when no 5-hour window is reported a "requested-5h" placeholder
    /// stands in that place and no value is borrowed from another window.
    /// </summary>
    public static IReadOnlyList<QuotaCardSlot> Build(IReadOnlyList<RateBucket> buckets)
    {
        var slots = new List<QuotaCardSlot>();
        // OrderBy is stable, so only "codex" moves to the front and other buckets keep their input
        // order.
        foreach (var bucket in buckets.OrderBy(bucket => bucket.LimitId == "codex" ? 0 : 1))
        {
            var cards = new[] { (Kind: "primary", Window: bucket.Primary), (Kind: "secondary", Window: bucket.Secondary) }
                .Where(item => item.Window is not null).Select(item => new QuotaCardSlot(bucket, item.Kind, item.Window)).ToList();
            if (bucket.LimitId == "codex")
            {
                // Weekly (10,080 minutes) comes first, then 5-hour (300), then any other duration.
                cards = cards.OrderBy(card => card.Window!.WindowDurationMins switch { 10_080 => 0, 300 => 1, _ => 2 }).ToList();
                if (!cards.Any(card => card.Window!.WindowDurationMins == 300))
                    cards.Insert(cards.Count(card => card.Window!.WindowDurationMins == 10_080), new QuotaCardSlot(bucket, "requested-5h", null));
            }
            slots.AddRange(cards);
        }
        return slots;
    }
}

public static class QuotaBudget
{
    /// <summary>Quota percentage points per minute that last exactly until the reset; none without a current observation.</summary>
    public static double? SustainablePointsPerMinute(double? remainingPercent, TimeSpan? remaining, bool observationCurrent)
        => observationCurrent && remainingPercent is >= 0 and var points && remaining is { TotalMinutes: > 0 } time ? points / time.TotalMinutes : null;
}
