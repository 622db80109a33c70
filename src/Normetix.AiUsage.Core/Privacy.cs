/*
 * Provides string helpers that strip secrets and e-mail addresses, mask an address for display,
 * and derive HMAC-SHA256 keys. AccountKey uses a caller-supplied salt, so its keys can be
 * recomputed. ExportKey uses a salt drawn once per process, so its references cannot be recomputed
 * after the process ends. Persian prefixes text with a right-to-left mark.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Normetix.AiUsage.Core;

/// <summary>Redaction, masking and opaque identifiers for everything that is stored, shown or exported.</summary>
public static partial class Privacy
{
    /// <summary>
    /// Generated once when the class is first used and never persisted.
    /// </summary>
    private static readonly byte[] ExportSalt = RandomNumberGenerator.GetBytes(32);

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    /// <summary>
    /// Matches sk- keys of at least 16 characters, bearer tokens, three-part dot-separated tokens
    /// starting with eyJ, and api key, access or refresh token, password or secret labels followed
    /// by ':' or '=' and a value, case-insensitively.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:sk-[A-Za-z0-9_\-]{16,}|bearer\s+[A-Za-z0-9._\-]+|eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+|(?:api[_-]?key|access[_-]?token|refresh[_-]?token|password|secret)\s*[:=]\s*\S+)")]
    private static partial Regex Secret();

    /// <summary>
    /// Null becomes the empty string, and secrets are replaced before e-mail addresses are.
    /// </summary>
    public static string RedactSecretsAndEmails(string value)
        => Email().Replace(Secret().Replace(value ?? "", "[redacted]"), "[email]");

    public static string? Sanitize(string? value) => value is null ? null : RedactSecretsAndEmails(value);

    // Idempotent: masking an already masked address returns it unchanged.
    public static string MaskEmail(string value)
    {
        // A null value gives -1 and takes the early return with "—".
        var at = value?.IndexOf('@') ?? -1;
        if (at < 1) return string.IsNullOrWhiteSpace(value) ? "—" : value;
        return value![0] + "***" + value[at..];
    }

    public static string AccountKey(string email, string salt)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// The GUID is formatted as 32 hex digits without hyphens, for example "job-" followed by 32
    /// digits.
    /// </summary>
    public static string CreateOpaqueId(string purpose) => purpose + "-" + Guid.NewGuid().ToString("N");

    // Pseudonymous, export-only references: stable within one run, not linkable to the raw identifier.
    public static string ExportKey(string id)
        => "ref-" + Convert.ToHexString(HMACSHA256.HashData(ExportSalt, Encoding.UTF8.GetBytes(id)))[..16].ToLowerInvariant();
}

public static class Persian
{
    /// <summary>
    /// Adds the mark only when it is missing, so repeated calls never stack marks.
    /// </summary>
    public static string Message(string text) => text.StartsWith('\u200F') ? text : "\u200F" + text;
}
