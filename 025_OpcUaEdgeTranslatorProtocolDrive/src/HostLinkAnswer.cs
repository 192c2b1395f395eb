namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>One frame read off a Host Link line: its kind, the end code of a refusal, or the FINS answer it carried.</summary>
internal sealed record HostLinkAnswer(HostLinkAnswerKind Kind, byte EndCode = 0, byte[]? FinsFrame = null)
{
    internal static HostLinkAnswer Unreadable { get; } = new(HostLinkAnswerKind.Unreadable);

    internal static HostLinkAnswer OtherUnit { get; } = new(HostLinkAnswerKind.OtherUnit);

    internal static HostLinkAnswer Refused(byte endCode) => new(HostLinkAnswerKind.Refused, endCode);

    internal static HostLinkAnswer Fins(byte[] frame) => new(HostLinkAnswerKind.Fins, 0, frame);
}
