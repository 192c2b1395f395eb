using System.Collections.Generic;

namespace Matter.Core;

/// <summary>
/// The Matter 1.3 clusters the bridge reads/writes, by id, so a value or a trace names the cluster instead of
/// printing an opaque id; the same clusters <see cref="MatterV13Attributes"/> lists the attributes of.
/// </summary>
internal static class MatterV13Clusters
{
    internal static IReadOnlyDictionary<uint, string> IdToName { get; } = new Dictionary<uint, string>
    {
        [0x0003] = "Identify",
        [0x0004] = "Groups",
        [0x0006] = "OnOff",
        [0x0008] = "LevelControl",
        [0x001D] = "Descriptor",
        [0x002F] = "PowerSource",
        [0x0039] = "BasicInformation",
        [0x003B] = "Switch",
        [0x0045] = "BooleanState",
        [0x0102] = "WindowCovering",
        [0x0201] = "Thermostat",
        [0x0202] = "FanControl",
        [0x0300] = "ColorControl",
        [0x0400] = "IlluminanceMeasurement",
        [0x0402] = "TemperatureMeasurement",
        [0x0403] = "PressureMeasurement",
        [0x0404] = "FlowMeasurement",
        [0x0405] = "RelativeHumidityMeasurement",
        [0x0406] = "OccupancySensing",
    };
}
