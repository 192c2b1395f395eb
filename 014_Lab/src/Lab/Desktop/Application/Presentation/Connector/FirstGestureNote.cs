namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// One mutable fact — whether the current editing gesture's save returned an error — shared by
/// whoever holds this instance. Plain mutable state: readers check it when they draw.
/// </summary>
public sealed class FirstGestureNote
{
    /// <summary>Whether the current editing gesture's save returned an error.</summary>
    public bool IsError { get; private set; }

    /// <summary>
    /// Called on a failed save or a discarded field; a second call before <see cref="Reset" />
    /// changes nothing.
    /// </summary>
    public void Gesture() => IsError = true;

    /// <summary>
    /// Clears the flag so the next gesture starts clean.
    /// </summary>
    public void Reset() => IsError = false;
}
