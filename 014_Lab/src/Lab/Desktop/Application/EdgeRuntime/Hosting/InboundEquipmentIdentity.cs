using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// This station's own name as a coupling partner presents it.
/// </summary>
public static class InboundEquipmentIdentity
{
    /// <summary>
    /// The endpoint's network-visible name.
    /// Set when the endpoint is configured.
    /// </summary>
    public static string? NetworkName { get; internal set; }

    /// <summary>The station this host represents on its coupling lines.</summary>
    public static string StationName => InboundServerIdentity.StationNameFor(NetworkName);

    /// <summary>Everything the inbound filter measures a claimed application name against.</summary>
    public static InboundServerIdentity Current() => new(StationName, StationIPv4Addresses.All());
}
