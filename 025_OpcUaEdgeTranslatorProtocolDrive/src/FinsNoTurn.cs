namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A turn that is always available, for a transport that needs no lock between sessions.
/// Acquiring one costs nothing and disposing it does nothing.
/// </summary>
internal sealed class FinsNoTurn : IDisposable
{
    /// <summary>The one turn every unlocked transport hands out.</summary>
    internal static FinsNoTurn Instance { get; } = new();

    /// <summary>
    /// The constructor is private, so Instance is the only turn there is.
    /// </summary>
    private FinsNoTurn()
    {
    }

    public void Dispose()
    {
    }
}
