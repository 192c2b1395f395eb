namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Which Rockwell controller a device talks to, and therefore what kind of address it means.</summary>
public enum RockwellControllerFamily
{
    /// <summary>Named CIP tags — a ControlLogix or CompactLogix.</summary>
    ControlLogix,

    /// <summary>PCCC data files — a PLC-5.</summary>
    Plc5,

    /// <summary>PCCC data files — an SLC 500.</summary>
    Slc500,

    /// <summary>PCCC data files — a MicroLogix.</summary>
    MicroLogix,

    /// <summary>Named CIP tags — a Micro800.</summary>
    Micro800
}
