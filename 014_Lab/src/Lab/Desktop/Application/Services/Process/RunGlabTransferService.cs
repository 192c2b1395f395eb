/*
 * Copies a finished run's acquisition database out to a portable .glab file, and registers such a
 * file back as a new imported run. Export reads the run's history to build the file name, writes a
 * consistent copy to a temporary file, and moves it into place only once the copy is done. Import
 * runs inside the station mutation boundary. It validates the source, stamps a receipt, publishes
 * a copy, indexes its metadata and saves a session. If indexing or saving fails, the published
 * copy is deleted and the first error is rethrown.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>Coordinates the interchange between completed runs and their portable archive files.</summary>
public sealed class RunGlabTransferService
{
    /// <summary>The published file extension.</summary>
    public const string FileExtension = ".glab";

    private readonly IRunFilePortability _portability;
    private readonly IDaqAcquisitionStoreFactory _stores;
    private readonly RunExportFileNameService _fileNames;
    /// <summary>
    /// Used to create a fresh scope for each import, so the session repository lives only as long
    /// as that one save.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationMutationBoundary _stationMutations;

    /// <summary>Creates the service for export and import operations.</summary>
    public RunGlabTransferService(
        IRunFilePortability portability,
        IDaqAcquisitionStoreFactory stores,
        RunExportFileNameService fileNames,
        IServiceScopeFactory scopeFactory,
        IStationMutationBoundary stationMutations)
    {
        _portability = portability;
        _stores = stores;
        _fileNames = fileNames;
        _scopeFactory = scopeFactory;
        _stationMutations = stationMutations;
    }

    /// <summary>Writes a complete, independently readable copy of one completed run to <paramref name="destinationDirectory"/>.</summary>
    public async Task<string> ExportAsync(DaqSession session, string destinationDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Only Aborted, Completed or Failed runs can be exported; any other state is refused.
        if (!IsTerminal(session))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.ReportWhileRunActive));
        }

        DaqHistory? history;
        // The store is opened only to read the history and is disposed before the copy is made.
        await using (var store = await _stores.OpenAsync(session.DatabaseFileName, cancellationToken))
        {
            history = await store.GetHistoryAsync(cancellationToken);
        }

        // When the store has no history, a fallback built from the session's own fields still
        // gives the name service something to work with.
        var clinicalSafeName = await _fileNames.GetBaseNameAsync(session.Id, history ?? CreateFallbackHistory(session), cancellationToken);
        Directory.CreateDirectory(destinationDirectory);
        var finalPath = Path.Combine(destinationDirectory, clinicalSafeName + FileExtension);
        // The temporary name is "~" plus the first 12 hex digits of a new GUID, such as
        // "~3f2a9c01b7de.tmp". It sits in the destination directory next to the final file.
        var temporaryPath = Path.Combine(destinationDirectory, "~" + Guid.NewGuid().ToString("N")[..12] + ".tmp");

        try
        {
            await _portability.ExportConsistentCopyAsync(session.DatabaseFileName, temporaryPath, cancellationToken);
            // Checked after the copy, so a cancelled export never replaces an existing file of the
            // same name.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, finalPath, overwrite: true);
            return finalPath;
        }
        finally
        {
            // Runs on success as well. After the move the temporary path no longer exists, and
            // File.Delete does not throw for a missing file.
            DeleteTemporaryFile(temporaryPath);
        }
    }

    /// <summary>Validates one explicitly selected file and registers it as an imported run.</summary>
    public Task<DaqSession> ImportAsync(string sourceFilePath, string? receivedFileName, CancellationToken cancellationToken = default)
        => _stationMutations.RunStationMutationAsync(() => ImportCoreAsync(sourceFilePath, receivedFileName, cancellationToken), cancellationToken);

    private async Task<DaqSession> ImportCoreAsync(string sourcePath, string? receivedFileName, CancellationToken token)
    {
        // The result may be null; the later steps accept a missing history and fall back to names
        // taken from the received file.
        var history = await _portability.ValidateAndReadImportCandidateAsync(sourcePath, token);
        token.ThrowIfCancellationRequested();

        var importedAt = DateTimeOffset.UtcNow;
        await _portability.StampImportReceiptAsync(sourcePath, importedAt, receivedFileName, token);

        var assignedFileName = BuildImportedFileName(receivedFileName, history);
        var databasePath = await _portability.PublishImportedCopyAsync(sourcePath, assignedFileName, token);
        var session = CreateImportedSession(history, databasePath, receivedFileName, importedAt);
        // The first failure is held here instead of thrown, so the published copy is cleaned up in
        // one place before the error reaches the caller.
        Exception? failure = null;

        try
        {
            // From here on, CancellationToken.None is used, so cancellation cannot leave a
            // published copy half registered.
            await using var store = await _stores.OpenAsync(databasePath, CancellationToken.None);
            var metadata = await store.GetMetadataAsync(CancellationToken.None);
            session.IndexMetadata(metadata);
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        // The session is saved only if indexing succeeded.
        if (failure is null)
        {
            try
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                var sessions = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
                await session.SaveAsync(sessions, CancellationToken.None);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }

        if (failure is not null)
        {
            await DeleteImportedDatabaseAsync(databasePath);
            // Rethrows the held exception with its original stack trace, after the published copy
            // has been removed.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        return session;
    }

    private static bool IsTerminal(DaqSession session) => session.State is DaqSessionState.Aborted or DaqSessionState.Completed or DaqSessionState.Failed;

    private static DaqSession CreateImportedSession(DaqHistory? history, string databaseFileName, string? receivedFileName, DateTimeOffset importedAt)
    {
        if (history is not null)
        {
            // A StopInterlock termination always yields Aborted, whatever terminal state the
            // history records; otherwise the stored state is normalized.
            return new DaqSession
            {
                Id = Guid.NewGuid(),
                ProcedureId = Guid.Empty,
                UnitId = null,
                Name = history.Name,
                DatabaseFileName = databaseFileName,
                StartedBy = history.StartedBy,
                Origin = history.Origin,
                State = history.TerminationReason == RunTerminationReason.StopInterlock ? DaqSessionState.Aborted : NormalizeTerminalState(history.TerminalState),
                Verdict = history.Verdict,
                TerminationReason = history.TerminationReason,
                StartedAt = history.StartedAt,
                FinishedAt = history.FinishedAt,
                LastUpdatedAt = history.SavedAt,
                IsProductivityProjectionCurrent = true,
                ImportedAt = importedAt,
                ImportedFileName = receivedFileName,
            };
        }

        // Without a history, the run is recorded as Failed with verdict Nok, and its start, finish
        // and update times all equal the import time.
        return new DaqSession
        {
            Id = Guid.NewGuid(),
            ProcedureId = Guid.Empty,
            UnitId = null,
            Name = GetFallbackName(receivedFileName),
            DatabaseFileName = databaseFileName,
            State = DaqSessionState.Failed,
            Verdict = RunVerdict.Nok,
            StartedAt = importedAt,
            FinishedAt = importedAt,
            LastUpdatedAt = importedAt,
            IsProductivityProjectionCurrent = true,
            ImportedAt = importedAt,
            ImportedFileName = receivedFileName,
        };
    }

    /// <summary>
    /// Any state other than Aborted, Completed or Failed becomes Completed, so an imported run is
    /// always stored in a terminal state.
    /// </summary>
    private static DaqSessionState NormalizeTerminalState(DaqSessionState c) => c is DaqSessionState.Aborted or DaqSessionState.Completed or DaqSessionState.Failed ? c : DaqSessionState.Completed;

    private static string BuildImportedFileName(string? c, DaqHistory? history)
    {
        var f = history?.Name;
        // A null or empty history name falls back to the received file name.
        var g = f is { Length: > 0 } ? f : GetFallbackName(c);
        return "Imported_" + g;
    }

    /// <summary>
    /// For example, "C:\in\batch7.glab" gives "batch7"; a null, empty or whitespace-only result
    /// gives "Imported run".
    /// </summary>
    private static string GetFallbackName(string? c)
    {
        var f = Path.GetFileNameWithoutExtension(c);
        return string.IsNullOrWhiteSpace(f) ? "Imported run" : f;
    }

    /// <summary>
    /// FinishedAt falls back to StartedAt when the session has no finish time.
    /// </summary>
    private static DaqHistory CreateFallbackHistory(DaqSession session) => new DaqHistory
    {
        SessionId = session.Id,
        ProcedureId = session.ProcedureId,
        Name = session.Name,
        StartedAt = session.StartedAt,
        FinishedAt = session.FinishedAt ?? session.StartedAt,
    };

    /// <summary>
    /// Errors are swallowed, so the caller sees the original import failure rather than a cleanup
    /// error.
    /// </summary>
    private async Task DeleteImportedDatabaseAsync(string c)
    {
        try
        {
            await _stores.DeleteAsync(c, CancellationToken.None);
        }
        catch
        {
            // Best effort.
        }
    }

    private static void DeleteTemporaryFile(string c)
    {
        try
        {
            File.Delete(c);
        }
        catch
        {
            // Best effort.
        }
    }
}
