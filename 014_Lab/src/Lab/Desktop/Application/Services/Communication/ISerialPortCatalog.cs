namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>Lists the serial ports this computer offers.</summary>
public interface ISerialPortCatalog
{
    /// <summary>The port names, sorted naturally; empty when none can be read.</summary>
    IReadOnlyList<string> GetPortNames();
}
