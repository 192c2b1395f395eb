namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The data areas a FINS read or write can name: <c>CIO</c>, <c>Work</c>, <c>Holding</c>, <c>Auxiliary</c>, <c>Data Memory</c> and <c>Extended Memory</c>.</summary>
public enum OmronMemoryArea
{
    /// <summary>
    /// Cio is the default area.
    /// </summary>
    Cio,
    Work,
    Holding,
    Auxiliary,
    DataMemory,
    ExtendedMemory
}
