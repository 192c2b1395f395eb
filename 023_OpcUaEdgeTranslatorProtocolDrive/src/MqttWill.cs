using System.Runtime.CompilerServices;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The will a session announces on its behalf: its topic and payload, who it belongs to, the state
/// that goes with it, and — optionally — <see cref="NotSent"/>, to be called when the will was never
/// sent.
/// </summary>
internal sealed record MqttWill(
    string Topic,
    byte[] Payload,
    object? Owner,
    object? State,
    Action? NotSent = null);
