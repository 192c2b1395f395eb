using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>Which instrument answers at a connected device, from the loaded driver.</summary>
public interface IInstrumentInformationService
{
    /// <summary>The instrument's identity; null when the name is blank, the driver is not loaded, or it is not known.</summary>
    string? IdentityOf(string assetName);
}

/// <summary>Which NI-DAQmx product a connected device is, from the loaded driver.</summary>
public interface INiDaqmxInformationService
{
    /// <summary>The product type; null when the name is blank, the driver is not loaded, or it is not known.</summary>
    string? ProductTypeOf(string assetName);
}

/// <summary>How a connected file device's file stands, from the loaded driver.</summary>
public interface IFileDeviceInformationService
{
    /// <summary>The file status; null when the name is blank, the driver is not loaded, or the device is not connected.</summary>
    FileDeviceStatus? StatusOf(string assetName);
}
