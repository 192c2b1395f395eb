/*
 * Holds five byte codes, numbered one to six with no five, and an interface whose only member is
 * the current MQTT publish transport.
 */
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

internal static class MqttPublishCodes
{
    public const byte Code1 = 1;
    public const byte Code2 = 2;
    public const byte Code3 = 3;
    public const byte Code4 = 4;
    public const byte Code6 = 6;
}

internal interface IMqttPublishSource
{
    IMqttPublishTransport Current { get; }
}
