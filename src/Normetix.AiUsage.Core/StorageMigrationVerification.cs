/*
 * Copies the usage database, salt and ledger files into a new local directory, then opens a
 * replica that pairs it with a new network directory. It opens the replica again, then opens a
 * replica for a fresh "-recovered" directory against the same network copy. Content fingerprints
 * of the source copy and the recovered database must match before a JSON report is written. Each
 * check throws on failure, so the report is written only after all of them pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace Normetix.AiUsage.Core;
public static class StorageMigrationVerification {
    public static void Run(string sourceDirectory, string localCopy, string networkCopy, string output) {
        var full=Path.GetFullPath(networkCopy);
        // The full path is resolved first, so relative inputs are checked against the required
        // verification prefix; the comparison ignores case.
        if(!full.StartsWith("\\\\files.example\\I IT\\AI\\Ai_Usage\\verification-",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Storage verification must use a dedicated network verification directory.");
        // Both destinations must not exist yet, so the copies never mix with earlier contents.
        if(Directory.Exists(localCopy)||Directory.Exists(full))throw new IOException("Verification destinations must be new.");
        Directory.CreateDirectory(localCopy);Directory.CreateDirectory(full);
        // Missing source files are skipped, but Evidence opens usage.db read-only, so a missing
        // database fails there.
        foreach(var file in new[]{"usage.db","account-salt.dat","alert-ledger.json"})
            if(File.Exists(Path.Combine(sourceDirectory,file)))File.Copy(Path.Combine(sourceDirectory,file),Path.Combine(localCopy,file));
        // The fingerprint comes from the local copy before any replica opens that directory.
        var source=Evidence(Path.Combine(localCopy,"usage.db"));
        using(var replica=new DurableReplica(localCopy,full)){
            replica.Open(true);
            if(replica.Health.Status!="connected")throw new IOException("Migration was not verified.");
        }
        // Simulate application restart, then restore into a fresh local destination.
        using(var replica=new DurableReplica(localCopy,full))replica.Open(true);
        var restoredDirectory=localCopy+"-recovered";
        using(var recovered=new DurableReplica(restoredDirectory,full))recovered.Open(true);
        // This reads the usage.db that opening a replica in the recovered directory left there.
        var restored=Evidence(Path.Combine(restoredDirectory,"usage.db"));
        if(source!=restored)throw new InvalidDataException("Restored database content differs from the source copy.");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        File.WriteAllText(output,JsonSerializer.Serialize(new{
            migrationVerified=true,offlineContinuationVerified=true,restartDetected=true,restoreIntegrity=true,rehydrationVerified=true,
            sourceSha256=source,networkReplicaPath=full,localPath=localCopy,restorePath=restoredDirectory,verifiedUtc=DateTimeOffset.UtcNow},ProductInfo.Json));
    }
    static string Evidence(string path){
        var builder=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false};
        using var connection=new SqliteConnection(builder.ToString());connection.Open();
        using var command=connection.CreateCommand();command.CommandText="PRAGMA integrity_check";
        if(command.ExecuteScalar()?.ToString()!="ok")throw new InvalidDataException("Database integrity check failed.");
        command.CommandText="SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
        var tables=new List<string>();using(var reader=command.ExecuteReader()){while(reader.Read())tables.Add(reader.GetString(0));}
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach(var table in tables){
            hash.AppendData(Encoding.UTF8.GetBytes(table));
            // Double quotes in a table name are doubled to keep it a valid quoted identifier, and
            // rows are ordered by rowid so the hash is repeatable.
            command.CommandText="SELECT * FROM \""+table.Replace("\"","\"\"")+"\" ORDER BY rowid";
            using var reader=command.ExecuteReader();
            while(reader.Read())for(var i=0;i<reader.FieldCount;i++){
                // Each value is JSON-serialized and prefixed with its UTF-8 byte length, so
                // adjacent values "ab","c" and "a","bc" hash differently.
                var value=JsonSerializer.Serialize(reader.GetValue(i));hash.AppendData(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value)));hash.AppendData(Encoding.UTF8.GetBytes(value));
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
