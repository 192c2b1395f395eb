/*
 * Reports a file device's status by finding the protocol driver for the file driver's scheme
 * through the connector worker. It asks that driver for the status when the driver implements
 * IFileInformationProvider.
 */
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>Reports a file device's status through the loaded file driver.</summary>
internal sealed class FileDeviceInformationService : IFileDeviceInformationService
{
    private readonly ConnectorWorker _worker;

    public FileDeviceInformationService(ConnectorWorker worker)
    {
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    public FileDeviceStatus? StatusOf(string assetName)
    {
        // A blank asset name, no file driver, or a driver without that interface yields null
        // instead of a status.
        if (!string.IsNullOrWhiteSpace(assetName))
        {
            return FindProvider()?.StatusOf(assetName);
        }
        return null;
    }

    private IFileInformationProvider? FindProvider() =>
        _worker.FindProtocolDriver(Driver.For(DriverKind.File).Scheme)?.Item1 as IFileInformationProvider;
}
