/*
 * Holds the product's fixed names, paths, version and shared JSON settings, plus DataOrigin, a
 * record that tags a value with where it came from, when it was collected and how reliable it is,
 * along with a Persian label for its kind.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Normetix.AiUsage.Core;

public static class ProductInfo
{
    public const string Name = "Normetix AI Usage";
    public const string BaseName = "Normetix-Ai_Usage";
    public const string ExecutableName = "Normetix-Ai_Usage.exe";
    public const string FinalPath = @"\\deploy.example\Apps\Normetix-Soft\Normetix-Ai_Usage.exe";
    public static string DefaultDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BaseName);
    /// <summary>
    /// Strips build metadata after '+', so "1.2.3+abc" becomes "1.2.3"; Single throws if the
    /// attribute is missing.
    /// </summary>
    public static string Version { get; } = typeof(ProductInfo).Assembly.GetCustomAttributes<AssemblyInformationalVersionAttribute>().Single().InformationalVersion.Split('+')[0];
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; enums are written as their names rather
    /// than numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
}

public sealed record DataOrigin
{
    /// <summary>
    /// The factories set one of the Kind strings matched in PersianLabel; any other value gets the
    /// last, fallback label.
    /// </summary>
    public string Kind { get; init; } = "Unavailable";
    public string Source { get; init; } = "";
    public DateTimeOffset? CollectedAt { get; init; }
    public string? Formula { get; init; }
    public double? Confidence { get; init; }
    public string? Note { get; init; }

    /// <summary>
    /// Display-only, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public string PersianLabel => Kind switch
    {
        "Official live" => "‏رسمی",
        "Exact local record" => "‏رکورد دقیق محلی",
        "Calculated from official snapshots" => "‏محاسبه‌شده از دادهٔ رسمی",
        "Estimated" => "‏تخمینی",
        "User-configured" => "‏تنظیم‌شده توسط کاربر",
        "Incomplete" => "‏ناقص",
        "Stale" => "‏قدیمی؛ نیازمند تازه‌سازی",
        _ => "‏در دسترس نیست"
    };

    public static DataOrigin Official(string source, DateTimeOffset at) => new() { Kind = "Official live", Source = source, CollectedAt = at };
    public static DataOrigin Local(string source, DateTimeOffset at, string? note = null) => new() { Kind = "Exact local record", Source = source, CollectedAt = at, Note = note };
    /// <summary>
    /// User-entered values are marked fully confident with Confidence 1.
    /// </summary>
    public static DataOrigin UserConfigured(string source, DateTimeOffset at, string? note = null) => new() { Kind = "User-configured", Source = source, CollectedAt = at, Note = note, Confidence = 1 };
    public static DataOrigin Incomplete(string source, DateTimeOffset at, string? note = null) => new() { Kind = "Incomplete", Source = source, CollectedAt = at, Note = note };
    /// <summary>
    /// Leaves Kind at its default "Unavailable" and CollectedAt null.
    /// </summary>
    public static DataOrigin Missing(string source, string? note = null) => new() { Source = source, Note = note };
}
