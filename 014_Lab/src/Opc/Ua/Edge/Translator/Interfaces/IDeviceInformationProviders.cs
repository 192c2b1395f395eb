using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>A driver that can say which instrument answers at a connected asset.</summary>
    public interface IInstrumentInformationProvider
    {
        /// <summary>The instrument's identity as it reports it; null when it is not known.</summary>
        string? IdentityOf(string assetName);
    }

    /// <summary>A driver that can say which NI-DAQmx product a connected asset is.</summary>
    public interface INiDaqmxInformationProvider
    {
        /// <summary>The product type of the asset's device; null when it is not known.</summary>
        string? ProductTypeOf(string assetName);
    }

    /// <summary>A driver that can say how a connected file asset's file stands.</summary>
    public interface IFileInformationProvider
    {
        /// <summary>The asset's file status; null when the asset is not connected.</summary>
        FileDeviceStatus? StatusOf(string assetName);
    }
}
