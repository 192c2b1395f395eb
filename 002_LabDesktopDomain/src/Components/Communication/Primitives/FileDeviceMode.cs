namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>A file device either reads and writes <see cref="SingleFile"/> or drops each value into <see cref="Inbox"/> on its own.</summary>
public enum FileDeviceMode
{
    /// <summary>
    /// SingleFile is the default mode of a file device.
    /// </summary>
    SingleFile,
    Inbox
}
