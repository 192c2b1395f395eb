namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What kind of connector asset a provisioning change concerns.</summary>
public enum ConnectorProvisioningSubject
{
    Device,
    SerialLine,
    MqttBroker,
    MatterNetwork,

    // Readers name some subjects otherwise than the provisioning service raises them: the same subject.
    Broker = MqttBroker,
    MatterNetworks = MatterNetwork,
}
