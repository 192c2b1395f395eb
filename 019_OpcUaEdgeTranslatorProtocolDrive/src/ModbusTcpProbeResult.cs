namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Result of the detection of a Modbus TCP peer.
/// </summary>
/// <remarks>
/// Identity text remains optional because a server may respond to the Modbus transaction without supporting
/// Read Device Identification or returning usable identification data. Distinguish "no peer" from
/// "peer without identity" by checking <see cref="IsPresent"/>.
/// </remarks>
internal sealed record ModbusTcpProbeResult(
    bool IsPresent,
    bool ConnectionUsable,
    string? VendorName = null,
    string? ProductCode = null,
    string? Revision = null)
{
    /// <summary>
    /// Creates a result indicating that the endpoint did not respond.
    /// </summary>
    /// <param name="connectionUsable">Whether the physical connection remains usable for later probes.</param>
    /// <returns>Result without a peer and without descriptive identity.</returns>
    public static ModbusTcpProbeResult Absent(bool connectionUsable = false) => new(
        IsPresent: false,
        ConnectionUsable: connectionUsable,
        VendorName: null,
        ProductCode: null,
        Revision: null);

    /// <summary>
    /// Creates a result indicating that a peer answered the probe but did not disclose descriptive identity.
    /// </summary>
    /// <returns>Result with a peer and null vendor, product code, and revision text.</returns>
    public static ModbusTcpProbeResult PresentWithoutIdentity() => new(
        IsPresent: true,
        ConnectionUsable: true,
        VendorName: null,
        ProductCode: null,
        Revision: null);
}
