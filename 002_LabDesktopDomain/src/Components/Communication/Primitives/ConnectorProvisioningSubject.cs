namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What kind of connector asset a provisioning change concerns.</summary>
public enum ConnectorProvisioningSubject
{
    Device,
    SerialLine,
    MqttBroker,
    MatterNetwork,
    /// <summary>The list of Matter networks as a whole.</summary>
    MatterNetworks,
    /// <summary>The same subject as <see cref="MqttBroker"/>, under the name publication code uses.</summary>
    Broker = MqttBroker
}
