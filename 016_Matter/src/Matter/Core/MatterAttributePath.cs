namespace Matter.Core;

/// <summary>One attribute of a node: its endpoint, its cluster and the attribute's id (Matter Core spec §8.9.2.2).</summary>
internal readonly record struct MatterAttributePath(ushort Endpoint, uint Cluster, uint Attribute);
