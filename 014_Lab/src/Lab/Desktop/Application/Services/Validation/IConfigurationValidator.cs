namespace Lab.Desktop.Application.Services.Validation;

/// <summary>
/// Keeps the count of reasons why saved objects would not run, rechecking after every edit, and
/// lists those reasons on demand.
/// </summary>
public interface IConfigurationValidator
{
    /// <summary>The number of issues the last check found.</summary>
    int IssueCount { get; }

    /// <summary>Raised when the count changes.</summary>
    event EventHandler? Changed;

    /// <summary>Starts rechecking after edits.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops rechecking.</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks everything now and lists what it finds.</summary>
    Task<IReadOnlyList<ValidationIssue>> ScanAsync(CancellationToken cancellationToken = default);
}
