using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;


using Opc.Ua.Edge.Translator.Interfaces;

using Lab.Desktop.Application.Workers;

namespace App.Mqtt;

/// <summary>
/// Looks up an asset's product type through the NI-DAQmx driver of the running connector, and serves nothing
/// when no such driver is mounted.
/// </summary>
/// <param name="worker">The running connector between the renderer and the edge.</param>
internal sealed class DaqmxInformationAdapter (ConnectorWorker worker) : INiDaqmxInformationService
{
    /// <summary>
    /// Throws ArgumentNullException at construction, so a missing worker fails early rather than on
    /// the first lookup.
    /// </summary>
    private readonly ConnectorWorker worker = worker ?? throw new ArgumentNullException (nameof (worker));

    /// <inheritdoc />
    public string? ProductTypeOf (string assetName)
    {
        // A null, empty or whitespace asset name returns null without looking up the driver. Null
        // also comes back when the NI-DAQmx driver is not mounted.
        return string.IsNullOrWhiteSpace (assetName) ? null : Information ()?.ProductTypeOf (assetName);
    }

    /// <summary>The live process's NI-DAQmx information provider, or nothing when the driver is not mounted.</summary>
    private Opc.Ua.Edge.Translator.Interfaces.INiDaqmxInformationProvider? Information ()
    {
        string scheme = Lab.Desktop.Domain.Components.Communication.Entities.Driver.For (Lab.Desktop.Domain.Components.Communication.Primitives.DriverKind.NiDaqmx).Scheme;
        // Resolved on every call rather than cached, so a driver mounted or unmounted after
        // construction is picked up.
        return (worker.FindProtocolDriver (scheme)?.Item1) as Opc.Ua.Edge.Translator.Interfaces.INiDaqmxInformationProvider;
    }
}
