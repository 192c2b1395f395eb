using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// Keeps the last crash as a file under the data root, so the next run can offer to send it.
/// A later crash replaces an earlier one that was never answered.
/// </summary>
public sealed class CrashReporter(IAppPaths paths) : IErrorReporter
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string PendingPath => Path.Combine(paths.DataRoot, "crash", "pending-crash.json");

    public async Task CaptureAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var crash = PendingCrash.From(exception, context, DateTime.UtcNow);
        var path = PendingPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside and moved over, so a run that dies while writing leaves no half report.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(crash, Json), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public PendingCrash? TryLoadPending()
    {
        var path = PendingPath;
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<PendingCrash>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.For(LogSource.App).Warning(ex, "The crash report left by an earlier run could not be read.");
            return null;
        }
    }

    public void ClearPending()
    {
        try
        {
            File.Delete(PendingPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.For(LogSource.App).Warning(ex, "The crash report left by an earlier run could not be removed.");
        }
    }
}
