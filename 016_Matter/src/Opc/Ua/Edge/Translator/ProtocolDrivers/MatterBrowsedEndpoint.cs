namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>One endpoint a browse found: its id, the device types its descriptor lists and the server clusters it holds.</summary>
internal sealed record MatterBrowsedEndpoint(ushort Endpoint, IReadOnlyList<uint> DeviceTypes, IReadOnlyList<uint> Clusters);
