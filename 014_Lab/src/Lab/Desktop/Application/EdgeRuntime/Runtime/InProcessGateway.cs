namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// Holds a reference to the running <see cref="ConnectorRuntime"/> so that code in the same
/// process — specifically the MCP tools — can read tag values without going through the
/// socket gateway.
///
/// <see cref="Publish"/> and <see cref="Clear"/> are called once during setup and teardown.
/// </summary>
public static class InProcessGateway
{
    /// <summary>
    /// The <see cref="ConnectorRuntime"/> for the running instance in this process,
    /// or <c>null</c> if none is running.
    /// </summary>
    public static ConnectorRuntime? Current { get; private set; }

    /// <summary>
    /// A later Publish replaces the earlier runtime without any check, so the last caller wins.
    /// </summary>
    public static void Publish(ConnectorRuntime runtime)
        => Current = runtime;

    /// <summary>
    /// Readers see null afterwards and must treat that as no running instance.
    /// </summary>
    public static void Clear()
        => Current = null;
}
