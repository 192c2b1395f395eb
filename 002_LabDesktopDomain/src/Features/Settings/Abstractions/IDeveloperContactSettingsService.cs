namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the optional Support Contact and Integrator identifier.
/// </summary>
public interface IDeveloperContactSettingsService {
  /// <summary>
  /// Changed fires after an update, and null arguments leave fields as they are.
  /// </summary>
  DeveloperContactSettings Settings { get; }
  event EventHandler? Changed;

  Task InitializeAsync(CancellationToken cancellationToken = default);

  Task
  UpdateAsync(string? contact = null, string? integratorId = null,
              CancellationToken cancellationToken = default);

}
