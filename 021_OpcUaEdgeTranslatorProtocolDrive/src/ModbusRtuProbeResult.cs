namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What one unit id on a serial line answered to the discovery probe.
/// </summary>
/// <remarks>
/// A unit may answer without identifying itself (an exception reply), so the identity text stays
/// optional; <see cref="IsPresent"/> tells "no unit" from "unit without identity".
/// </remarks>
internal sealed record ModbusRtuProbeResult(
    bool IsPresent,
    string? VendorName = null,
    string? ProductCode = null)
{
    /// <summary>No valid answer from the unit.</summary>
    public static ModbusRtuProbeResult Absent() => new(IsPresent: false);

    /// <summary>A valid exception answer: the unit is there but gave no identity.</summary>
    public static ModbusRtuProbeResult PresentWithoutIdentity() => new(IsPresent: true);

    /// <summary>A valid identification answer with the unit's vendor and product code.</summary>
    public static ModbusRtuProbeResult Identified(string? vendorName, string? productCode) =>
        new(IsPresent: true, VendorName: vendorName, ProductCode: productCode);
}
