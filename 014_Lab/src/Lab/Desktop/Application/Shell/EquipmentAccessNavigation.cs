using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>Route convention for access links attached to catalogued equipment.</summary>
/// <remarks>
/// The historic <see cref="AnchorRoute"/> remains the OPC UA compatibility shim. Other standards
/// must use <see cref="Route(DriverKind,string?)"/> so the target standard is stated explicitly
/// rather than inferred from an OPC UA anchor.
/// </remarks>
public static class EquipmentAccessNavigation
{
    /// <summary>Host route parameter selecting the communication driver/standard.</summary>
    public const string DriverParameter = "driver";

    /// <summary>Host route parameter carrying the equipment fingerprint to resume in Connectors.</summary>
    public const string EquipmentParameter = "equipment";

    /// <summary>Historic OPC UA-only anchor, retained for route compatibility and backward-compatible shims.</summary>
    public const string AnchorRoute = "/connector?driver=OpcUa";

    /// <summary>Route for a named equipment. An empty fingerprint remains the neutral merged Connectors list.</summary>
    public static string Route(string? fingerprint)
        => Route(DriverKind.OpcUa, fingerprint);

    /// <summary>Standard-aware route for a named equipment.</summary>
    public static string Route(DriverKind driver, string? fingerprint)
    {
        // The enum name goes in as written, so DriverKind.OpcUa gives "/connector?driver=OpcUa",
        // the same as AnchorRoute.
        var route = $"/connector?{DriverParameter}={driver}";
        // Whitespace-only counts as no fingerprint; otherwise the value is trimmed and escaped, so
        // a space or '&' in it cannot split the query.
        return string.IsNullOrWhiteSpace(fingerprint)
            ? route
            : $"{route}&{EquipmentParameter}={Uri.EscapeDataString(fingerprint.Trim())}";
    }
}
