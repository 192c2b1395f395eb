using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Hands out each run's export base name, once per run: built from the run's start time (in the
/// station's date and time format) and its model, unit and procedure names, and made unique among
/// the runs that hold a name, so two runs never write over each other's documents.
/// </summary>
public sealed class RunExportFileNameService
{
    // How many characters of the run's identity tell two equally named runs apart.
    private const int IdentityLength = 12;

    private readonly ILocalizationService _localization;
    private readonly IAppPaths _paths;
    private readonly Lock _sync = new();
    private readonly Dictionary<Guid, string> _bySession = new();
    private readonly Dictionary<string, Guid> _byName = new(StringComparer.OrdinalIgnoreCase);

    public RunExportFileNameService(ILocalizationService localization, IAppPaths paths)
    {
        _localization = localization;
        _paths = paths;
    }

    /// <summary>The run's base name: the one it already holds, or a new one reserved for it.</summary>
    public Task<string> GetBaseNameAsync(Guid sessionId, DaqHistory history, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(history);
        cancellationToken.ThrowIfCancellationRequested();

        using (_sync.EnterScope())
        {
            if (_bySession.TryGetValue(sessionId, out var held))
            {
                return Task.FromResult(held);
            }

            var settings = _localization.Settings;
            var name = RunExportFileNameBuilder.Build(history, settings.DateFormat, settings.TimeFormat);
            // A name another run holds gets this run's identity appended.
            if (_byName.TryGetValue(name, out var owner) && owner != sessionId)
            {
                name = RunExportFileNameBuilder.BuildNameWithGuidSuffix(name, sessionId, IdentityLength);
            }

            _bySession[sessionId] = name;
            _byName[name] = sessionId;
            return Task.FromResult(name);
        }
    }

    /// <summary>
    /// Releases a deleted run's name, unless documents written under it are still in the reports
    /// folder: then the name stays held, so a later run cannot write over them.
    /// </summary>
    public Task RemoveSessionUnlessItsDocumentsRemainAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (_sync.EnterScope())
        {
            if (!_bySession.TryGetValue(sessionId, out var name) || DocumentsRemain(name))
            {
                return Task.CompletedTask;
            }

            _bySession.Remove(sessionId);
            _byName.Remove(name);
        }

        return Task.CompletedTask;
    }

    private bool DocumentsRemain(string baseName)
    {
        var directory = _paths.ReportsDirectory;
        return Directory.Exists(directory)
            && Directory.EnumerateFiles(directory, baseName + "*").Any();
    }
}
