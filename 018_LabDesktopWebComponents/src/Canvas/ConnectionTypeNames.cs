using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Maps language-neutral connection-type keys from Domain to localized Web display names.
/// Domain keys ("liquid", "gas", etc.) are stable and never translated; this
/// layer converts them to user-facing text.
/// </summary>
internal static class ConnectionTypeNames
{
    /// <summary>
    /// Returns the localized display name for a connection-type key, or <c>null</c>
    /// if the key is not recognized.
    /// </summary>
    public static string? NameOf(string typeKey, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Keys match by exact, case-sensitive string, so "Liquid" or " gas" return null. A null
        // typeKey matches no constant pattern and falls through to null rather than throwing. A
        // key added in Domain but not here also yields null, so callers must handle null.
        return typeKey switch
        {
            "liquid"           => text["ConnectionType_Liquid"].Value,
            "gas"              => text["ConnectionType_Gas"].Value,
            "air-duct"         => text["ConnectionType_AirDuct"].Value,
            "electrical"       => text["ConnectionType_Electrical"].Value,
            "signal"           => text["ConnectionType_Signal"].Value,
            "network"          => text["ConnectionType_Network"].Value,
            "material"         => text["ConnectionType_Material"].Value,
            "mechanical-shaft" => text["ConnectionType_MechanicalShaft"].Value,
            _                  => null,
        };
    }
}
