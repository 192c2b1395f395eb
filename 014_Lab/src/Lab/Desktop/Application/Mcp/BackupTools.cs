/*
 * Exposes two MCP tools over the backup service. One creates a snapshot with an optional note, and
 * the other lists existing backups together with any restore pending for the next start. Both
 * shape ConfigBackup records through the shared Project helper, so created and listed entries
 * carry identical field names. Creation catches every exception and returns an error object with a
 * hint. Listing has no catch, so its exceptions propagate to the MCP server.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// MCP tool group over the configuration backup catalog — creating a snapshot and listing the backups.
/// </summary>
[McpServerToolType]
public sealed class BackupTools
{
    private readonly IBackupService _backups;

    public BackupTools(IBackupService backups)
    {
        _backups = backups;
    }

    [McpServerTool(Name = "backup_create", OpenWorld = false)]
    [Description(
        "Creates an online snapshot of the configuration database into the backups folder, with an " +
        "optional note. Best practice: call this BEFORE making configuration changes (device/tag, " +
        "logic, dashboard upserts or deletes) so the operator can roll back. Recorded runs and their " +
        "history live outside the configuration and are never touched by a backup or restore.")]
    public async Task<object> BackupCreate(
        [Description("Optional note stored with the backup (e.g. why it was taken).")] string? note = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var backup = await _backups.CreateAsync(note, cancellationToken);
            AppLog.For(LogSource.Agent).Information("MCP backup_create: backup {File} created", backup.FileName);
            // The new backup is projected exactly like a backup_list entry, so a caller can match
            // it against later listings.
            return new { created = true, backup = Project(backup) };
        }
        catch (Exception ex)
        {
            // The hint is chosen by exception type. For example, a DirectoryNotFoundException
            // yields the database-must-exist hint, while an IOException or a cancellation falls to
            // the logs_read hint.
            return new
            {
                error = ex.Message,
                hint = ex is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException
                    ? "The configuration database must exist (the app creates it on first start)."
                    : "Read the journal with logs_read for what failed.",
            };
        }
    }

    [McpServerTool(Name = "backup_list", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Lists the configuration backups (file name, creation time, size, note), most recent first, plus " +
        "any restore already scheduled for the next start. An entry with portableExport=true is an " +
        "export for another machine: it carries the stored device and server passwords sealed under a " +
        "password the operator chose, so only the operator can restore it, from Settings. Backups " +
        "cannot be deleted through MCP — deletion is operator-only, in the app's Settings page.")]
    public async Task<object> BackupList(CancellationToken cancellationToken)
    {
        // The catalog is awaited first, and then the pending restore is read synchronously. These
        // are two separate reads, so a restore scheduled in between can appear without matching
        // the listing's moment.
        var backups = await _backups.ListAsync(cancellationToken);
        var pending = _backups.GetPendingRestore();
        // backups is a lazy Select that is only enumerated when the result object is serialized.
        // pendingRestore is null when nothing is scheduled.
        return new
        {
            directory = _backups.BackupsDirectory,
            backups = backups.Select(Project),
            pendingRestore = pending is null ? null : new { backupFile = pending.BackupFileName, requestedAt = pending.RequestedAt },
        };
    }

    /// <summary>
    /// Renames Portable to portableExport, the name that both tool descriptions use.
    /// </summary>
    private static object Project(ConfigBackup backup) => new
    {
        fileName = backup.FileName,
        createdAt = backup.CreatedAt,
        sizeBytes = backup.SizeBytes,
        note = backup.Note,
        portableExport = backup.Portable,
    };
}
