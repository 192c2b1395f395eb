using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>A driver whose devices each may need something installed beside the station before they can be dialled.</summary>
public interface IDevicePrerequisiteProvider
{
    /// <summary>What the device at <paramref name="endpoint"/> is missing, or <c>null</c> when it lacks nothing.</summary>
    DevicePrerequisiteFinding? MissingPrerequisite(string? endpoint);
}
