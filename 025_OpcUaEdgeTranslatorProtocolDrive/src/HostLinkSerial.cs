using System;
using System.IO;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Four distinct outcomes for a reply; a frame that cannot be parsed counts as Unreadable rather
/// than as an error.
/// </summary>
internal enum HostLinkAnswerKind
{
    Unreadable,
    OtherUnit,
    Refused,
    Fins
}

/// <summary>
/// The serial line the driver reaches a station's host-link service over.
/// </summary>
internal interface IHostLinkSerialPort : IDisposable
{
    /// <summary>
    /// Read the bytes this line delivered, oldest first, into the buffer: not more than the buffer holds, and none when nothing
    /// came within the wait. A fault that leaves the line unusable throws a <see cref="IOException"/>.
    /// </summary>
    int Read(Span<byte> buffer, TimeSpan wait);

    /// <summary>Send all of these bytes, in order, once.</summary>
    void Write(ReadOnlySpan<byte> bytes);
}

/// <summary>Opens a <see cref="IHostLinkSerialPort"/>: one owner, fixed parameters.</summary>
internal interface IHostLinkSerialPortFactory
{
    /// <summary>
    /// Open the port by its system name (the name the operating system gives it) at the given rate and character format. A port that
    /// cannot be opened throws a <see cref="IOException"/>.
    /// </summary>
    IHostLinkSerialPort Open(string portName, int baudRate, SerialLineFormat format);
}
