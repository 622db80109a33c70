/*
 * Turns one provider limit window into display text. QuotaWindowSummary.From converts the reset
 * time from Unix seconds to a UTC DateTimeOffset. QuotaWindowDisplayRow then formats that
 * summary's percentages and reset time as strings and picks a Persian status label.
 */
using System.Globalization;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;
namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    private sealed record QuotaWindowSummary(
        string Bucket,
        string WindowKind,
        string Window,
        double? UsedPercent,
        double? RemainingPercent,
        DateTimeOffset? ResetUtc)
    {
        /// <summary>
        /// A missing ResetsAt stays null rather than being mapped to the Unix epoch origin.
        /// </summary>
        public static QuotaWindowSummary From(string bucket, string windowKind, string windowLabel, LimitWindow window) =>
            new(bucket, windowKind, WindowLabel(window, windowLabel), window.UsedPercent, window.RemainingPercent,
                window.ResetsAt is { } epoch ? DateTimeOffset.FromUnixTimeSeconds(epoch) : null);
    }

    private sealed record QuotaWindowDisplayRow
    {
        public QuotaWindowDisplayRow(QuotaWindowSummary row)
        {
            Bucket = row.Bucket;
            Window = row.Window;
            // Shows up to two decimals with a dot separator whatever the user's culture, so 42.5
            // becomes "42.5%" and 80 becomes "80%". A missing value shows the Persian "not
            // available" text.
            Used = row.UsedPercent is { } used
                ? used.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                : "در دسترس نیست";
            Remaining = row.RemainingPercent is { } remaining
                ? remaining.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                : "در دسترس نیست";
            Reset = DateText(row.ResetUtc);
            // Thresholds are checked from the highest down: 92 is critical, 80 is high risk and 50
            // is safe. A null used percent gives unknown, even when a remaining percent is
            // present.
            Status = row.UsedPercent is >= 90 ? "بحرانی" : row.UsedPercent is >= 75 ? "پرریسک" : row.UsedPercent is null ? "نامشخص" : "امن";
        }

        public string Bucket { get; }
        public string Window { get; }
        public string Used { get; }
        public string Remaining { get; }
        public string Reset { get; }
        public string Status { get; }
    }
}
