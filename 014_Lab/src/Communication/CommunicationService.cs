using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace Communication;

/// <summary>
/// The station's communication host: the configured devices and the connector runtime that serves them.
/// </summary>
public sealed partial class CommunicationService
{
    /// <summary>
    /// The credentials a driver connects to <paramref name="device"/> with, or null when the device
    /// carries none. For SNMP the password is the v1/v2c community or the v3 authentication password,
    /// and the pre-shared key the v3 privacy password, as the SNMP driver reads them. An MQTT device
    /// signs in with its broker's account.
    /// </summary>
    public static AssetCredentials? BuildCredentials(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var snmp = device.DriverKind == DriverKind.Snmp;
        var broker = device.DriverKind == DriverKind.Mqtt ? device.MqttBroker : null;
        var username = broker is not null ? broker.Username : device.Username;
        var password = broker is not null ? broker.Password : snmp && device.SnmpVersion != SnmpVersion.V3 ? device.SnmpCommunity : device.Password;
        var preSharedKey = snmp ? device.SnmpPrivacyPassword : null;
        if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password)
            && string.IsNullOrEmpty(device.BearerToken) && string.IsNullOrEmpty(preSharedKey))
        {
            return null;
        }

        return new AssetCredentials(
            username ?? string.Empty,
            password ?? string.Empty,
            device.BearerToken ?? string.Empty,
            string.IsNullOrEmpty(preSharedKey) ? null : preSharedKey);
    }
}
