using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>The writability registry over the loaded protocol drivers that say, from a point's address, why it refuses writing.</summary>
internal sealed class PointWritability : IPointWritabilityService
{
    private readonly ConnectorWorker _worker;

    public PointWritability(ConnectorWorker worker)
    {
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    public bool Answers(DriverKind driver) => Writability(driver) is not null;

    public PointWriteRefusal? WriteRefusal(DriverKind driver, string address)
        => Writability(driver)?.WriteRefusal(address ?? string.Empty);

    // Looked up on every call, so a driver loaded or unloaded after construction is seen.
    private IPointWritability? Writability(DriverKind driver) =>
        _worker.FindProtocolDriver(Driver.For(driver).Scheme)?.Item1 as IPointWritability;
}
