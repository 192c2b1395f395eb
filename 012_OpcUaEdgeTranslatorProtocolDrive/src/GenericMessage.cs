namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// A message with its particulars worked out once.
/// Every listening tag and every waiting answer is matched against the
/// same message, so its text is decoded a single time here.
/// </summary>
internal sealed class GenericMessage
{
    /// <summary>
    /// Bound the particulars of one message.
    /// </summary>
    public GenericMessage(byte[] bytes, DateTimeOffset receivedAt)
    {
        Bytes = bytes;
        // Text is decoded here once for every message, even when only the bytes are matched.
        Text = GenericBytes.Decode(bytes);
        ReceivedAt = receivedAt;
    }

    /// <summary>
    /// The bytes of the message.
    /// </summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// The same bytes read as text.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// When the message arrived. Written out as the value's timestamp.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; }

    /// <summary>
    /// A short printable form, for diagnostics only.
    /// </summary>
    public override string ToString() => GenericBytes.Describe(Bytes, 80);
}
