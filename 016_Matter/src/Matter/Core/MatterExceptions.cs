namespace Matter.Core;

/// <summary>A node that could not be reached, or a message exchange that broke off or arrived malformed.</summary>
internal sealed class MatterTransportException(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>An interaction the node or the fabric refused: a node not in the fabric, a value of the wrong type.</summary>
internal sealed class MatterInteractionException(string message, Exception? inner = null) : InvalidOperationException(message, inner);
