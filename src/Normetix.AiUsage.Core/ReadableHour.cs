/*
 * Holds per-thread token counts for one time span and recomputes their total on each read.
 */
namespace Normetix.AiUsage.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record ReadableHour(
    DateTimeOffset Start,
    DateTimeOffset End,
    IReadOnlyDictionary<string, long> Threads)
{
    /// <summary>
    /// An empty dictionary gives 0, and a total past long's range throws OverflowException.
    /// </summary>
    public long Tokens => Threads.Values.Sum();
}
