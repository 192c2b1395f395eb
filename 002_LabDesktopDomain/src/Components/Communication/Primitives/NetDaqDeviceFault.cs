namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What is wrong with a NetDAQ device as set: none, or a first analog channel outside what a unit holds.</summary>
public enum NetDaqDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the device can be kept.
    /// </summary>
    None,
    BaseChannelOutOfRange
}
