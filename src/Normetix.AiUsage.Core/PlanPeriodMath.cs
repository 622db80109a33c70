/*
 * Switches plans at a given instant. It first checks the replacement, then adopts it outright when
 * no plan is active, or closes the current period and starts the replacement at the change
 * instant. Both paths flag a new forecast cycle.
 */
namespace Normetix.AiUsage.Core;

public static class PlanPeriodMath
{
    public static PlanTransition Transition(PlanPeriod? active, PlanPeriod replacement, DateTimeOffset changedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        changedAtUtc = changedAtUtc.ToUniversalTime();
        // The check runs in UTC, and a start exactly equal to the change instant passes.
        if (replacement.StartUtc.ToUniversalTime() > changedAtUtc) throw new ArgumentOutOfRangeException(nameof(replacement), "A replacement plan cannot start after the transition time.");
        // With no active plan, the replacement keeps its own start even if it is earlier than the
        // change.
        if (active is null) return new PlanTransition { ActivePeriod = replacement, StartsNewForecastCycle = true };
        if (!active.IsActiveAt(changedAtUtc)) throw new InvalidOperationException("The previous plan is not active at the transition instant.");
        if (string.Equals(active.Id, replacement.Id, StringComparison.Ordinal)) throw new InvalidOperationException("A plan transition requires a new stable period identifier.");
        // The end and close times both equal the change instant, and the replacement start is
        // reset to it as well, so the two periods meet with no gap or overlap.
        var closed = active with { EndUtc = changedAtUtc, ClosedAtUtc = changedAtUtc };
        return new PlanTransition { ClosedPeriod = closed, ActivePeriod = replacement with { StartUtc = changedAtUtc }, StartsNewForecastCycle = true };
    }
}
