using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using libplctag;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal static class RockwellPlcAttributes
{
    /// <summary>
    /// Which libplctag controller type a controller family is read as; a family not listed is read as a Logix controller.
    /// </summary>
    /// <param name="family">The controller family.</param>
    internal static PlcType PlcTypeOf(RockwellControllerFamily family)
    {
        return family switch
        {
            RockwellControllerFamily.Plc5 => PlcType.Plc5,
            RockwellControllerFamily.Slc500 => PlcType.Slc500,
            RockwellControllerFamily.MicroLogix => PlcType.MicroLogix,
            RockwellControllerFamily.Micro800 => PlcType.Micro800,
            _ => PlcType.ControlLogix,
        };
    }

    /// <summary>
    /// Which libplctag controller type a route is read as: an OMRON endpoint's own, or its family's otherwise.
    /// </summary>
    /// <param name="route">The route to the controller.</param>
    internal static PlcType PlcTypeOf(RockwellRoute route)
    {
        // The OMRON check comes first, so an OMRON route's family is never consulted for its type.
        return route.IsOmron ? PlcType.Omron : PlcTypeOf(route.Family);
    }

    /// <summary>
    /// The path a tag is given for a route.
    /// </summary>
    /// <remarks>
    /// An OMRON endpoint takes its route's own path, a family that routes through a backplane takes the slot's route, and
    /// any other gets no path.
    /// </remarks>
    internal static string? PathOf(RockwellRoute route)
    {
        if (route.IsOmron)
        {
            // An OMRON route's path is returned as it stands, even when its family would route
            // through a backplane.
            return route.OmronPath;
        }

        // Families that do not route through a backplane get a null path, so no slot is sent even
        // if one is set.
        return !RockwellControllerFamilies.RoutesThroughBackplane(route.Family)
            ? null
            : RockwellCipRoute.Of(route.Slot);
    }
}
