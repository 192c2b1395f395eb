namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with an Omron device's wire settings, at save time.</summary>
public enum OmronDeviceFault
{
    /// <summary>
    /// None is the default, so an unset fault means the settings can be saved.
    /// </summary>
    None,
    NetworkOutOfRange,
    NodeOutOfRange,
    UnitOutOfRange,
    SourceNodeOutOfRange,
    ResponseTimeoutOutOfRange,
    HostLinkUnitOutOfRange
}
