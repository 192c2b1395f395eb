/*
 * Looks up the protocol driver for a driver kind's scheme through the connector worker. When that
 * driver also implements a setting-provider interface, it returns the settings that driver
 * refused; otherwise it returns an empty list.
 */
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>Asks the loaded protocol drivers which equipment settings they refused.</summary>
internal sealed class EquipmentSettingService : IEquipmentSettingService
{
    private readonly ConnectorWorker _worker;

    public EquipmentSettingService(ConnectorWorker worker)
    {
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    public IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOf(DriverKind kind, string assetName)
    {
        // A blank asset name, no driver found for the scheme, or a driver that is not an
        // IEquipmentSettingProvider all lead to the empty result.
        if (!string.IsNullOrWhiteSpace(assetName)
            && _worker.FindProtocolDriver(Driver.For(kind).Scheme)?.Item1 is IEquipmentSettingProvider provider)
        {
            return provider.RefusedSettingsOf(assetName);
        }
        return Array.Empty<EquipmentSettingFinding>();
    }

    public IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOfBroker(Guid brokerId)
    {
        // Broker findings come only from the driver for the MQTT scheme, and brokerId is passed
        // through unchecked.
        if (_worker.FindProtocolDriver(Driver.For(DriverKind.Mqtt).Scheme)?.Item1 is not IBrokerSettingProvider provider)
        {
            return Array.Empty<EquipmentSettingFinding>();
        }
        return provider.RefusedSettingsOfBroker(brokerId);
    }
}
