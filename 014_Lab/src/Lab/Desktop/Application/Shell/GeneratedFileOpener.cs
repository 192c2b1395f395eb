using System.Diagnostics;

namespace Lab.Desktop.Application.Shell;

/// <summary>Operating-system shell adapter for generated files.</summary>
public sealed class GeneratedFileOpener : IGeneratedFileOpener
{
    /// <summary>Hands the path to the registered OS application. Returns false if opening or process resolution fails.</summary>
    public Task<bool> OpenAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // UseShellExecute hands the path to the OS file association, so the default app opens
            // it rather than it running as a program.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception exception)
        {
            // Any failure, such as no associated app or a missing file, is logged and reported as
            // false instead of thrown.
            Diagnostics.AppLog.For(Domain.Components.Communication.Primitives.LogSource.App)
                .Error(exception, "Could not open generated file {FilePath}.", filePath);
            return Task.FromResult(false);
        }
    }
}
