namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Operating-system login startup registration. IsAvailable == false on
/// unsupported platforms.
/// </summary>
public interface IAutostartManager
{
    /// <summary>
    /// Check IsAvailable before calling Enable or Disable.
    /// </summary>
    bool IsAvailable { get; }
    bool IsEnabled();
    void Enable();
    void Disable();
}
