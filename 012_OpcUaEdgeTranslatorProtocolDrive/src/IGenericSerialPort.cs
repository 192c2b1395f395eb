using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>A serial port, behind the seam that lets a test supply one.</summary>
internal interface IGenericSerialPort : IDisposable
{
    /// <summary>Reads up to <paramref name="buffer"/> bytes, waiting at most <paramref name="wait"/> for a byte when none are in hand.</summary>
    int Read(Span<byte> buffer, TimeSpan wait);

    /// <summary>Writes every byte or throws IOException.</summary>
    void Write(ReadOnlySpan<byte> bytes);
}

/// <summary>Opens the port, so a serial line is tested without the OS's ports.</summary>
internal interface IGenericSerialPortFactory
{
    /// <summary>Throws IOException when the port cannot be opened.</summary>
    IGenericSerialPort Open(string portName, int baudRate, SerialLineFormat format);
}
