/*
 * Exposes one MCP tool that asks the backup service to schedule a configuration restore for a
 * named backup file. It returns an anonymous object that the MCP server hands back as the tool
 * result. The service does the scheduling and enforces the refusals. This tool logs a warning on
 * success and turns every exception into an error object with a hint, so failures reach the caller
 * as data rather than as a thrown error.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// MCP tool group over the configuration backup catalog that schedules a restore, kept apart from
/// <see cref="BackupTools"/> (snapshot + list).
/// </summary>
[McpServerToolType]
public sealed class BackupRestoreTools
{
    private readonly IBackupService _backups;

    public BackupRestoreTools(IBackupService backups)
    {
        _backups = backups;
    }

    // Destructive: restore replaces the entire configuration at the next start.
    [McpServerTool(Name = "backup_restore", Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Schedules a configuration backup to replace the current configuration at the NEXT application " +
        "start — nothing changes in the running app, and this tool never restarts it. The configuration " +
        "being replaced is snapshot automatically before the swap, and the operator can cancel the " +
        "pending restore from Settings until the restart. Refused while a recording is active, and " +
        "refused for an export for another machine (portableExport=true in backup_list), which only the " +
        "operator can restore because it needs the password it was sealed with. Recorded runs and their " +
        "history are never touched. Get valid file names from backup_list.")]
    public async Task<object> BackupRestore(
        [Description("Backup file name exactly as returned by backup_list.")] string fileName,
        CancellationToken cancellationToken)
    {
        try
        {
            // The echoed name and request time come from the pending-restore record the service
            // returns, not from the fileName argument.
            var pending = await _backups.ScheduleRestoreAsync(fileName, cancellationToken);
            // Logged at Warning level under the Agent log source, because a scheduled restore
            // replaces the configuration at the next start.
            AppLog.For(LogSource.Agent).Warning(
                "MCP backup_restore: restore of backup {File} scheduled for the next start",
                pending.BackupFileName);
            return new
            {
                scheduled = true,
                backupFile = pending.BackupFileName,
                requestedAt = pending.RequestedAt,
                takesEffect = "next application start",
            };
        }
        catch (System.IO.FileNotFoundException ex)
        {
            // This catch sits ahead of the general one because C# requires the more specific
            // exception type first. An unknown file name points the caller back to backup_list.
            return new
            {
                error = ex.Message,
                hint = "Call backup_list for the existing backup file names.",
            };
        }
        catch (Exception ex)
        {
            // Any other exception lands here with the recording hint, including cancellation and
            // the service's portable-export refusal. Only the service's own message in error tells
            // these cases apart.
            return new
            {
                error = ex.Message,
                hint = "Stop the active recording (or wait for it to finish), then schedule the restore again.",
            };
        }
    }
}
