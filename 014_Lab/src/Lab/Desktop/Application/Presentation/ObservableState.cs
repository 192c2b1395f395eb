namespace Lab.Desktop.Application.Presentation;

/// <summary>
/// State that a page reads and that other surfaces have to notice when it changes.
/// </summary>
/// <remarks>
/// Derived types change their values and then call <see cref="Raise"/> so subscribers can re-render.
/// </remarks>
public abstract class ObservableState
{
    public event Action? Changed;

    /// <summary>
    /// Handlers run synchronously on the caller's thread, and with no subscribers nothing happens.
    /// </summary>
    protected void Raise() => Changed?.Invoke();
}
