/*
 * Exception for a failed local database migration that carries the backup path and whether that
 * backup was restored.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Normetix.AiUsage.Core;

public sealed class UsageStoreMigrationException : Exception
{
    public string BackupPath { get; }
    public bool BackupRestored { get; }

    /// <summary>
    /// The restored flag picks the message: true says history is preserved, false tells the user to
    /// stop writes and recover the backup by hand.
    /// </summary>
    internal UsageStoreMigrationException(string backupPath, bool restored)
        : base(restored
            ? "Local database migration failed. The verified pre-migration backup was restored; existing history is preserved."
            : "Local database migration failed. Automatic restoration could not be verified; stop writes and recover the preserved local backup.")
    {
        BackupPath = backupPath;
        BackupRestored = restored;
    }
}
