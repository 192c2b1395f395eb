namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the Web Access surface's opt-in state.
/// </summary>
public interface IWebAccessSettingsService
{
    /// <summary>
    /// Null arguments keep the current values.
    /// </summary>
    WebAccessSettings Settings { get; }
    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Puts a port declared for this launch in force without storing it.</summary>
    void DeclarePort(int webPort);

    Task UpdateAsync(
        bool? remoteEnabled = null,
        int? webPort = null,
        bool? requireTls = null,
        string? declaredHostNames = null,
        CancellationToken cancellationToken = default);
}
