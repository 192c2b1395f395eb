using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// What tells two kinds of file tag catalog apart: the content format, the device mode, whether
/// the catalog's tags are written, and the header row.
/// </summary>
/// <param name="Format">The format a tag and its address come out in.</param>
/// <param name="Mode">The file device's mode.</param>
/// <param name="Writes">Whether the catalog's tags are written.</param>
/// <param name="HeaderRow">The header row of the file.</param>
public readonly record struct FileTagContext(
    FileContentFormat Format,
    FileDeviceMode Mode,
    bool Writes,
    int HeaderRow)
{
    /// <summary>
    /// Whether tags may be written — the catalog writes and the device is in client mode.
    /// </summary>
    public bool TagsMayWrite => Writes && Mode == Lab.Desktop.Domain.Components.Communication.Primitives.FileDeviceMode.SingleFile;

    /// <summary>The context before any catalog has been read: XLSX, client mode, no writes, header row 1.</summary>
    public static FileTagContext Default { get; } = new(FileContentFormat.Delimited, FileDeviceMode.SingleFile, false, 1);
}
