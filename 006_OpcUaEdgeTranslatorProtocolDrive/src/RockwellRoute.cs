/*
 * An immutable route to a controller: gateway, slot and family, plus an optional path whose
 * presence alone marks an Omron target.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal readonly record struct RockwellRoute(
    string Gateway,
    int Slot,
    RockwellControllerFamily Family,
    string? OmronPath = null)
{
    internal bool IsOmron => OmronPath is not null;

    internal static RockwellRoute Logix(string gateway, int slot) =>
        new(gateway, slot, RockwellControllerFamily.ControlLogix);

    /// <summary>
    /// Omron routes fix the slot at 0 and reuse the ControlLogix family, so only IsOmron tells them
    /// apart.
    /// </summary>
    internal static RockwellRoute Omron(string gateway, string path) =>
        new(gateway, 0, RockwellControllerFamily.ControlLogix, path);
}
