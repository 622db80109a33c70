using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

/// <summary>One choice of a combo box: the key the editor parses and the text it shows.</summary>
public sealed record Option(string Key, string Display, bool Technical = false);

/// <summary>One official quota window of one bucket, as offered for the custom dashboard card.</summary>
public sealed record OfficialQuotaWindowChoice(RateBucket Bucket, LimitWindow Window, string Kind)
{
    /// <summary>
    /// The key is the bucket's limit id, a pipe, then the window kind, so each bucket and window
    /// pair gets its own key.
    /// </summary>
    public string Key => Bucket.LimitId + "|" + Kind;
}
