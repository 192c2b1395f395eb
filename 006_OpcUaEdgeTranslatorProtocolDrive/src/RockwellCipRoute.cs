using System;
using System.Globalization;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The route that names a slot in one controller's chassis.
/// </summary>
/// <remarks>
/// <c>1,{slot}</c> is the backplane port followed by the slot; a negative slot is taken as slot 0.
/// </remarks>
internal static class RockwellCipRoute
{
    /// <param name="slot">The controller's slot, from 0.</param>
    internal static string Of(int slot)
    {
        // Slot 3 gives 1,3; slot -2 gives 1,0. The invariant culture keeps the digits plain
        // whatever the machine's culture.
        return "1," + Math.Max(0, slot).ToString(CultureInfo.InvariantCulture);
    }
}
