using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>A driver whose devices share a broker, and that keeps the broker settings its session refused.</summary>
public interface IBrokerSettingProvider
{
    /// <summary>The settings the session of the broker <paramref name="brokerId"/> refused; empty when it refused none.</summary>
    IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOfBroker(Guid brokerId);
}
