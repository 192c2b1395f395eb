/*
 * Pairs encoded payload bytes with the key compared to detect changes.
 */
namespace App.Mqtt;

internal sealed record MqttPublishMessage(byte[] Payload, string ChangeKey);
