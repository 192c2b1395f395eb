namespace Lab.Desktop.Application.EdgeRuntime.Serving;

/// <summary>
/// A late-bound view of the served image: it forwards to the source given to <see cref="Bind"/>, and serves
/// <see cref="OpcUaServedSet.Empty"/> until then.
/// </summary>
public sealed class OpcUaServedSetBridge : IOpcUaServedSetSource
{
    private IOpcUaServedSetSource? _source;

    /// <summary>
    /// The served image, or <see cref="OpcUaServedSet.Empty"/> before one is bound.
    /// </summary>
    public OpcUaServedSet Current => Volatile.Read(ref _source)?.Current ?? OpcUaServedSet.Empty;

    /// <summary>
    /// Set the source the bridge forwards to.
    /// </summary>
    internal void Bind(IOpcUaServedSetSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Binding again replaces the earlier source; later reads follow the newest one.
        Volatile.Write(ref _source, source);
    }
}
