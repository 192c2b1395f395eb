/*
 * Packs the configuration database and asset folder into a zip export and unpacks one again,
 * re-keying secrets on the way. Write copies the database and assets into a temporary sibling
 * folder and rewrites every protected column from machine-sealed text to password-sealed text. It
 * then writes the JSON manifest, zips the folder and deletes it. Open reads the manifest first,
 * derives the key from its salt and iteration count, and checks the password against the verifier.
 * Only then does it extract the database and assets and re-protect each secret for this machine.
 * RewriteSecrets finds the protected columns by asking the EF model which properties use
 * ProtectedSecret.Converter.
 */
using System.IO.Compression;
using System.Text.Json;
using Lab.Desktop.Database.Configuration;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Maintenance;

// A configuration movable between machines. The database holds ciphertext sealed with this machine's key, which another
// machine cannot open — so the secrets pass through here on their way out (opened with the local key) and on their way
// in (re-sealed with a key the new machine holds). The secrets in the file are sealed under the operator's password; a
// file with no password carries its secrets readable.
internal static partial class ConfigExportFile
{
    public const string FileExtension = ".glabconfig";
    public const int MinimumPasswordLength = 8;

    private const string ManifestEntry = "manifest.json";
    private const string DatabaseEntry = "config.db";
    private const string AssetsPrefix = "assets/";
    /// <summary>
    /// Written into the manifest. Open refuses any export whose Version differs, so changing the
    /// file layout means raising this.
    /// </summary>
    private const int FormatVersion = 1;

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static bool IsExport(string fileName) =>
        Path.GetExtension(fileName).Equals(FileExtension, StringComparison.OrdinalIgnoreCase);

    public static PortableExportManifest Write(string exportPath, string configDatabasePath, string assetsRoot,
        string password, string note, DateTimeOffset createdAt)
    {
        // The staging folder sits beside the export path, or in the current directory when the
        // path has no directory part. Its unique name keeps concurrent exports apart, and the
        // finally block removes it even when zipping throws.
        var stagingRoot = Path.Combine(Path.GetDirectoryName(exportPath) ?? ".", $".export-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(stagingRoot);
            var stagedDatabase = Path.Combine(stagingRoot, DatabaseEntry);
            // Only this staged copy is rewritten below; the live database keeps its machine-sealed
            // secrets.
            ConfigBackupService.BackupDatabaseFile(configDatabasePath, stagedDatabase);
            ConfigBackupService.CopyDirectory(assetsRoot, Path.Combine(stagingRoot, "assets"));

            // Each export gets a fresh random salt, so the same password yields a different key
            // each time. The salt and the iteration count go into the manifest so Open can derive
            // the same key.
            var salt = PortableSecretCipher.NewSalt();
            var key = PortableSecretCipher.DeriveKey(password, salt, PortableSecretCipher.Iterations);
            // A secret this machine cannot unprotect maps to null. RewriteSecrets writes that as
            // an empty string and counts it as left behind rather than carried.
            var rewritten = RewriteSecrets(stagedDatabase,
                stored => ProtectedSecret.Unprotect(stored) is { } plain ? PortableSecretCipher.Seal(key, plain) : null);

            var manifest = new PortableExportManifest(FormatVersion, createdAt, note,
                Convert.ToBase64String(salt), PortableSecretCipher.Iterations,
                PortableSecretCipher.SealVerifier(key), rewritten.carried, rewritten.leftBehind);
            File.WriteAllText(Path.Combine(stagingRoot, ManifestEntry),
                System.Text.Json.JsonSerializer.Serialize(manifest, JsonOptions));

            // CreateFromDirectory wants the zip itself to be absent — it refuses to merge into an existing archive.
            ZipFile.CreateFromDirectory(stagingRoot, exportPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return manifest;
        }
        finally { TryDeleteDirectory(stagingRoot); }
    }

    /// <summary>
    /// Checks run in order: readable manifest, matching version, decodable salt, correct password.
    /// Nothing is written to the destination until all of them pass, and the destination database
    /// is then overwritten in place.
    /// </summary>
    public static void Open(string exportPath, string password, string destinationDatabasePath, string destinationAssetsRoot)
    {
        var fileName = Path.GetFileName(exportPath);
        var manifest = ReadManifest(exportPath)
            ?? throw Refused(ConfigBackupRefusalReason.NotAConfigurationExport, fileName);
        if (manifest.Version != FormatVersion)
            throw Refused(ConfigBackupRefusalReason.ExportFromAnotherVersion, fileName);

        byte[] key;
        // A salt that is not base64 throws FormatException, and a non-positive iteration count
        // makes Pbkdf2 throw ArgumentOutOfRangeException. Both are reported as a damaged export,
        // not a wrong password.
        try { key = PortableSecretCipher.DeriveKey(password, Convert.FromBase64String(manifest.Salt), manifest.Iterations); }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException)
        { throw Refused(ConfigBackupRefusalReason.ExportDamaged, fileName); }
        if (!PortableSecretCipher.VerifierOpens(key, manifest.Verifier))
            throw Refused(ConfigBackupRefusalReason.ExportPasswordWrong);

        using (var archive = ZipFile.OpenRead(exportPath))
        {
            (archive.GetEntry(DatabaseEntry) ?? throw Refused(ConfigBackupRefusalReason.ExportCarriesNoConfiguration, fileName))
                .ExtractToFile(destinationDatabasePath, overwrite: true);

            var fullRoot = Path.GetFullPath(destinationAssetsRoot);
            foreach (var entry in archive.Entries)
            {
                // Only files under assets/ are extracted; names ending in '/' are directory
                // entries and are skipped.
                if (!entry.FullName.StartsWith(AssetsPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                    continue;
                // Example: with the root at C:\data\assets, the entry 'assets/../x.png' resolves
                // to C:\data\x.png. That path lacks the 'C:\data\assets\' prefix, so the import
                // stops.
                var target = Path.GetFullPath(Path.Combine(fullRoot, entry.FullName[AssetsPrefix.Length..]));
                if (!target.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw Refused(ConfigBackupRefusalReason.ExportEntryOutside, fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        // This runs after extraction, so the destination file is already replaced if a secret
        // fails to open here. Secrets left behind at export were stored as empty strings, which
        // RewriteSecrets skips, so they stay empty instead of throwing.
        RewriteSecrets(destinationDatabasePath,
            sealedText => ProtectedSecret.Protect(PortableSecretCipher.Open(key, sealedText)
                ?? throw Refused(ConfigBackupRefusalReason.ExportCredentialUnreadable, fileName)));
    }

    // The manifest alone, without opening the database; null when the file is no readable export.
    public static PortableExportManifest? ReadManifest(string exportPath)
    {
        // Returns null on I/O, zip-format, JSON or access errors, and also when the manifest JSON
        // is the literal null.
        try
        {
            using var archive = ZipFile.OpenRead(exportPath);
            var entry = archive.GetEntry(ManifestEntry);
            if (entry is null) return null;
            using var stream = entry.Open();
            return System.Text.Json.JsonSerializer.Deserialize<PortableExportManifest>(stream, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static ConfigBackupException Refused(ConfigBackupRefusalReason reason, params object[] arguments) =>
        new(ConfigBackupRefusal.For(reason, arguments));

    // Every protected column: the model is the authority on which columns hold sealed text, so a secret added later is
    // carried without this method changing.
    private static (int carried, int leftBehind) RewriteSecrets(string databasePath, Func<string, string?> transform)
    {
        int carried = 0;
        int leftBehind = 0;

        // With pooling off, disposing the connection closes the file instead of keeping it in a
        // pool, so the file is free for zipping or later use.
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        foreach (var (table, column) in ProtectedColumns())
        {
            // All rows are buffered first so that no UPDATE runs while the reader is still open on
            // the same connection.
            var staged = new List<(long rowId, string value)>();
            using (var read = connection.CreateCommand())
            {
                // NULL and empty values are neither rewritten nor counted.
                read.CommandText = $"SELECT rowid, \"{column}\" FROM \"{table}\" WHERE \"{column}\" IS NOT NULL AND \"{column}\" <> ''";
                using var reader = read.ExecuteReader();
                while (reader.Read())
                    staged.Add((reader.GetInt64(0), reader.GetString(1)));
            }

            foreach (var (rowId, stored) in staged)
            {
                var rewritten = transform(stored);
                using var write = connection.CreateCommand();
                write.CommandText = $"UPDATE \"{table}\" SET \"{column}\" = $value WHERE rowid = $rowid";
                write.Parameters.AddWithValue("$value", rewritten ?? string.Empty);
                write.Parameters.AddWithValue("$rowid", rowId);
                write.ExecuteNonQuery();
                // Example: three stored secrets with one unreadable give (2, 1).
                if (rewritten is null) leftBehind++; else carried++;
            }
        }

        // The model knows the real table and column names, so the names are resolved rather than guessed.
        return (carried, leftBehind);
    }

    private static IReadOnlyList<(string Table, string Column)> ProtectedColumns()
    {
        // The context is built only to read the model; no database file is involved.
        using var probe = new ConfigDbContext(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<ConfigDbContext>()
            .UseSqlite("Data Source=:memory:").Options);

        var result = new List<(string, string)>();
        foreach (var entity in probe.Model.GetEntityTypes())
        {
            var table = entity.GetTableName();
            if (table is null) continue;
            var keys = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table, entity.GetSchema());
            foreach (var property in entity.GetProperties())
            {
                // The check compares references, so only properties that use that exact converter
                // instance count as protected.
                if (!ReferenceEquals(property.GetValueConverter(), ProtectedSecret.Converter)) continue;
                result.Add((table, property.GetColumnName(keys) ?? property.Name));
            }
        }
        return result;
    }

    private static void TryDeleteDirectory(string path)
    {
        // Cleanup errors are swallowed so they never replace Write's result or its exception.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Serialized as manifest.json. Salt and Verifier are base64, and the two secret counts come from
/// RewriteSecrets at export.
/// </summary>
internal sealed record PortableExportManifest(
    int Version,
    DateTimeOffset CreatedAt,
    string Note,
    string Salt,
    int Iterations,
    string Verifier,
    int SecretsCarried,
    int SecretsLeftBehind);
