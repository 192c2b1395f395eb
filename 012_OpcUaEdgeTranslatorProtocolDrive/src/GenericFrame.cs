namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A message that has been received and framed, with its end kept apart.
/// </summary>
/// <param name="Bytes">The message, end marker included when there is one.</param>
/// <param name="TerminatorLength">How many of those bytes the end marker is.</param>
internal sealed record GenericFrame(byte[] Bytes, int TerminatorLength);
